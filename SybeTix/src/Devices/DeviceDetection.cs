namespace SybeTix.Devices
{
    /// <summary>
    /// Which handheld the firmware's system names (SMBIOS manufacturer, product, family and
    /// version) describe, as the device name PlatformControl keys on. The Atlas has its own rule
    /// (AcerAtlasOem.Matches).
    /// </summary>
    internal static class DeviceDetection
    {
        internal const string Generic = "GenericPC";

        /// <summary>
        /// LegionGoS, LegionGo, ROGXboxAllyX, ROGXboxAlly, ROGAllyX, ROGAlly, ROGFlowZ13,
        /// SteamDeck, MSIClaw, AntecCoreHS, OnexflyF1Pro, GPDWinMini, AYANEOAirPlus, or GenericPC
        /// for anything else. The longer names are tested first ("ROG Ally X" before "ROG Ally").
        /// </summary>
        internal static (string Device, string DisplayName) Detect(string manufacturer, string model, string family)
        {
            string maker = manufacturer ?? string.Empty;
            // A space after each name, so "Legion Go S " is a whole word at the end too.
            string names = (model ?? string.Empty) + " " + (family ?? string.Empty) + " ";
            // Lenovo puts the model's name in the family/version ("Legion Go S 8APU1"), its
            // machine type in the product.
            if (Has(names, "Legion Go S ")) return ("LegionGoS", "Legion Go S");
            if (Has(names, "Legion Go")) return ("LegionGo", "Legion Go");
            if (Has(names, "ROG Xbox Ally X")) return ("ROGXboxAllyX", "ROG Xbox Ally X");
            if (Has(names, "ROG Xbox Ally")) return ("ROGXboxAlly", "ROG Xbox Ally");
            if (Has(names, "ROG Ally X")) return ("ROGAllyX", "ROG Ally X");
            if (Has(names, "ROG Ally")) return ("ROGAlly", "ROG Ally");
            if (Has(names, "ROG Flow Z13")) return ("ROGFlowZ13", "ROG Flow Z13");
            // Valve names the Deck by its board: Jupiter (LCD), Galileo (OLED).
            if (Has(maker, "Valve") && (Has(names, "Jupiter") || Has(names, "Galileo")))
                return ("SteamDeck", "Steam Deck");
            if (Has(names, "Claw") && Has(maker, "Micro-Star")) return ("MSIClaw", "MSI Claw");
            if (Has(maker, "Antec") && Has(names, "Core HS")) return ("AntecCoreHS", "Antec Core HS");
            // ONE-NETBOOK writes the F1 Pro as "F1Pro" or "F1 Pro".
            if (Has(maker, "ONE-NETBOOK") && (Has(names, "F1Pro") || Has(names, "F1 Pro")))
                return ("OnexflyF1Pro", "ONEXFLY F1 Pro");
            // GPD names its models by number (the Win Mini is the G1617) or by name.
            if (Has(maker, "GPD") && (Has(names, "G1617") || Has(names, "Win Mini")))
                return ("GPDWinMini", "GPD Win Mini");
            if (Has(maker, "AYANEO") && Has(names, "AIR Plus")) return ("AYANEOAirPlus", "AYANEO AIR Plus");
            return (Generic, string.Empty);
        }

        private static bool Has(string text, string part) => text.Contains(part, StringComparison.OrdinalIgnoreCase);
    }
}
