using System.Collections.Generic;
using UnityEngine;

namespace PrefabHammer
{
    /// <summary>
    /// Added to a selected piece. While it lives, the piece's renderers are tinted; OnDestroy gives
    /// them back their colours.
    /// </summary>
    public class PrefabSelectionHighlight : MonoBehaviour
    {
        private static readonly Color HighlightColor = new Color(0.3f, 1f, 0.4f, 1f);
        private readonly Dictionary<Material, Color> m_originalColors = new Dictionary<Material, Color>();

        private void Awake()
        {
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>())
            {
                foreach (Material material in renderer.materials)
                {
                    m_originalColors[material] = material.color;
                    material.color = HighlightColor;
                }
            }
        }

        private void OnDestroy()
        {
            foreach (var kv in m_originalColors)
            {
                if (kv.Key != null)
                {
                    kv.Key.color = kv.Value;
                }
            }
        }
    }
}
