/*
 * Holds a list of players that starts empty.
 */
using System.Collections.Generic;

namespace Lanvatix
{
    public sealed class Roster
    {
        public List<PlayerData> players = new List<PlayerData>();
    }
}
