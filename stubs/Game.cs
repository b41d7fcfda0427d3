// Stand-in for the game's own dialogue name label, which shows the speaker's name.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

namespace Storie.UI
{
    public class DialogueNameLabelUI : MonoBehaviour
    {
        public TMP_Text label;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetNameLabel(string text) => label.text = text;
    }
}
