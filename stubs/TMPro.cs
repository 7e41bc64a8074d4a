// Stand-in for TextMeshPro (TMPro): a label that keeps its text.
using UnityEngine;

namespace TMPro
{
    public class TextMeshPro : Component
    {
        /// <summary>
        /// Only stores the string; TextMeshPro's text is a property that also redraws.
        /// </summary>
        public string text = "";
    }
}
