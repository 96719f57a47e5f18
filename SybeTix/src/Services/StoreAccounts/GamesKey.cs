namespace SybeTix.Services.StoreAccounts
{
    // Identifies a library row by one of its key columns.
    public sealed record GamesKey(string LibrarySource, string Column, string Value)
    {
        public const string GameIdColumn = "GameId";
        public const string PackageFamilyIdColumn = "PackageFamilyId";

        /// <summary>
        /// Reads as LibrarySource:Column=Value, for example Steam:GameId=440.
        /// </summary>
        public override string ToString() => $"{LibrarySource}:{Column}={Value}";
    }
}
