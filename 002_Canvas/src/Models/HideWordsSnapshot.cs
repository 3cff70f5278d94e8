/*
 * Holds a list of banned words with two limits, Max and MaxLen, in one record.
 */
using System.Collections.Generic;

namespace Models
{
    internal sealed record HideWordsSnapshot(
        List<string> Words,
        int Max,
        int MaxLen);
}
