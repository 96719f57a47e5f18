/*
 * Holds an ordered list of navigation zones, an index naming the active one, and a direction-keyed
 * map of linked zones. The index is never range-checked when set. ActiveZone therefore guards it
 * and yields null when it is out of range or the list is empty. A slot padded by SetZoneAt can
 * also come back as null.
 */
using System;
using System.Collections.Generic;
using SybeTix.Interface;

namespace ObdaVel.Navigation
{
    public class NavigationLayer
    {
        public List<INavigationZone> Zones { get; } = new List<INavigationZone>();
        public int CurrentZoneIndex { get; set; } = 0;

        // We also track links between zones:
        public Dictionary<Direction, INavigationZone> LinkedZones { get; } = new Dictionary<Direction, INavigationZone>();

        public INavigationZone? ActiveZone
            => (Zones.Count > 0 && CurrentZoneIndex >= 0 && CurrentZoneIndex < Zones.Count) ? Zones[CurrentZoneIndex] : null;

        public void RegisterZone(INavigationZone zone) => Zones.Add(zone);

        /// <summary>
        /// Installs <paramref name="zone"/> at <paramref name="index"/>, growing the zone list with nulls
        /// until the index is reached.
        /// </summary>
        public void SetZoneAt(int index, INavigationZone zone)
        {
            if (index < Zones.Count)
            {
                Zones[index] = zone;
                return;
            }

            // Pads with nulls so the zone lands exactly at index. For example, with 2 zones and
            // index 4, slots 2 and 3 get null and the zone goes into slot 4.
            while (Zones.Count < index)
                Zones.Add(null!);

            Zones.Add(zone);
        }

        public void SetCurrentZone(int index) => CurrentZoneIndex = index;

        public void ClearZones()
        {
            Zones.Clear();
            // The index resets with the list, so ActiveZone reads null until zones are added
            // again.
            CurrentZoneIndex = 0;
        }
    }
}
