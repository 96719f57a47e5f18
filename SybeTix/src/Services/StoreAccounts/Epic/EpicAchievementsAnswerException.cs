/*
 * A sealed FormatException subtype whose only constructor passes the detail text through as its
 * message.
 */
using System;

namespace SybeTix.Services.StoreAccounts.Epic
{
    internal sealed class EpicAchievementsAnswerException : FormatException
    {
        public EpicAchievementsAnswerException(string detail) : base(detail) { }
    }
}
