// Stand-in for the optional MovingDay mod: its shared selection of pieces and their ZDO ids, and its
// highlight component.
using System.Collections.Generic;
using UnityEngine;

namespace MovingDay
{
    public static class MovingDaySelection
    {
        public static HashSet<Piece> m_selectedPieces = new HashSet<Piece>();
        public static HashSet<ZDOID> m_selectedZDOIDs = new HashSet<ZDOID>();
    }

    public class MovingDaySelectionHighlight : MonoBehaviour { }
}
