using UnityEngine;
using UnityEngine.UI;

namespace Rogue.View
{
    // Buttons side by side read as one row: each label is drawn at the smallest size any of
    // them had to shrink to.
    public class EvenLabels : MonoBehaviour
    {
        public Text[] labels;
        // Each label's own size (what its text fitted to) and the size set here last.
        int[] own, set;

        void LateUpdate()
        {
            if (labels == null) return;
            if (own == null || own.Length != labels.Length) { own = new int[labels.Length]; set = new int[labels.Length]; }
            int even = int.MaxValue;
            for (int i = 0; i < labels.Length; i++)
            {
                if (labels[i] == null) continue;
                // A size other than the one set here means the label refitted itself (a new text
                // or language), so that is its own size now.
                if (labels[i].fontSize != set[i]) own[i] = labels[i].fontSize;
                even = Mathf.Min(even, own[i]);
            }
            for (int i = 0; i < labels.Length; i++)
                if (labels[i] != null) labels[i].fontSize = set[i] = even;
        }
    }
}
