/*
 * Holds a primary and a secondary string behind getter and setter methods; both start empty.
 */
namespace Mathematics
{
    internal class TextPair
    {
        private string primaryText = string.Empty;
        private string secondaryText = string.Empty;

        public string GetPrimaryText() => primaryText;
        public void SetPrimaryText(string value) => primaryText = value;
        public string GetSecondaryText() => secondaryText;
        public void SetSecondaryText(string value) => secondaryText = value;
    }
}
