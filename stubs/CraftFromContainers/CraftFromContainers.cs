// Stand-in for the optional CraftFromContainers mod: finds the containers within its range of a point.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CraftFromContainers
{
    public static class ContainerFinder
    {
        public static float m_range = 20f;

        public static List<Container> GetNearbyContainers(Vector3 center)
        {
            return Resources.FindObjectsOfTypeAll<Container>()
                .Where(c => c.gameObject.activeInHierarchy && Vector3.Distance(c.transform.position, center) <= m_range)
                .ToList();
        }
    }
}
