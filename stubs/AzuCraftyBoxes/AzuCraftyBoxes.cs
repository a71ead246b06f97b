// Stand-in for the optional AzuCraftyBoxes mod: the pull range setting, the containers it found last,
// and its API that finds the containers within range of an object.
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace AzuCraftyBoxes
{
    public class AzuCraftyBoxesPlugin
    {
        public static ConfigEntry<float> mRange = new ConfigEntry<float> { Value = 20f };
        public static List<Container> cachedContainerList = new List<Container>();
    }

    public static class API
    {
        public static List<Container> GetNearbyContainers<T>(T gameObject, float rangeToUse) where T : Component
        {
            AzuCraftyBoxesPlugin.cachedContainerList = Resources.FindObjectsOfTypeAll<Container>()
                .Where(c => c.gameObject.activeInHierarchy && Vector3.Distance(c.transform.position, gameObject.transform.position) <= rangeToUse)
                .ToList();
            return AzuCraftyBoxesPlugin.cachedContainerList;
        }
    }
}
