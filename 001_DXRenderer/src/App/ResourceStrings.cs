/*
 * Holds two strings, each set from a StringTable method when an instance is created, with a getter
 * and a setter for each. The setters replace the stored value without any check, null included.
 */
using App.Text;

namespace App
{
    internal class ResourceStrings
    {
        public string GetFirstResource()
        {
            return firstResource;
        }

        public void SetFirstResource(string value)
        {
            firstResource = value;
        }

        public string GetSecondResource()
        {
            return secondResource;
        }

        public void SetSecondResource(string value)
        {
            secondResource = value;
        }

        private string firstResource = StringTable.KY();

        private string secondResource = StringTable.StringResource94();
    }
}
