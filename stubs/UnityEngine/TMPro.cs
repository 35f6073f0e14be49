// Stand-in for the Unity engine API: TextMesh Pro texts hold their string (SetText formats TMP's {0:0.0} way); nothing is
// shaped or drawn.
using System;
using System.Globalization;
using System.Text;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = string.Empty;
        public float fontSize { get; set; } = 36f;

        public void SetText(string sourceText) => text = sourceText;
        public void SetText(string sourceText, float arg0) => text = Format(sourceText, arg0);

        private static string Format(string sourceText, params float[] args)
        {
            if (sourceText == null)
            {
                return null;
            }

            var result = new StringBuilder(sourceText.Length + 8);
            int i = 0;
            while (i < sourceText.Length)
            {
                int close = sourceText[i] == '{' ? sourceText.IndexOf('}', i + 1) : -1;
                if (close < 0)
                {
                    result.Append(sourceText[i++]);
                    continue;
                }

                string field = sourceText.Substring(i + 1, close - i - 1);
                int colon = field.IndexOf(':');
                string indexPart = colon < 0 ? field : field.Substring(0, colon);
                if (!int.TryParse(indexPart, NumberStyles.None, CultureInfo.InvariantCulture, out int index))
                {
                    result.Append(sourceText[i++]);
                    continue;
                }

                float value = index < args.Length ? args[index] : 0f;
                if (colon < 0)
                {
                    result.Append(value.ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    string format = field.Substring(colon + 1);
                    int dot = format.IndexOf('.');
                    int decimals = dot < 0 ? 0 : format.Length - dot - 1;
                    bool exact = float.IsFinite(value) && Math.Abs(value) < 1e15f;
                    object rounded = exact ? Math.Round((decimal)value, Math.Min(decimals, 28), MidpointRounding.AwayFromZero) : value;
                    result.Append(((IFormattable)rounded).ToString("F" + decimals, CultureInfo.InvariantCulture));
                }

                i = close + 1;
            }

            return result.ToString();
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
