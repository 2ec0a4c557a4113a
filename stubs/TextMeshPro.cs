// Stand-in for TextMesh Pro's UI text (TMPro): holds the text that it would draw.
namespace TMPro
{
    public class TextMeshProUGUI
    {
        public string text { get; set; }

        public void SetText(string iText)
        {
            text = iText;
        }
    }
}
