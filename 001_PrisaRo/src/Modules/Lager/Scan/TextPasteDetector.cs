/*
 * Decides whether a change in an entry's text came from a paste rather than typing. Any edit other
 * than adding or removing one character counts as pasted, and so does an equal-length change. A
 * one-character length difference is checked by walking both strings together and allowing a
 * single mismatch.
 */
namespace PrisaRo.Modules.Lager.Scan
{
    public static class TextPasteDetector
    {
        public static bool IsTextPasted(string oldEntryText, string newEntryText)
        {
            // A null or one-character result never counts as pasted.
            if (newEntryText == null || newEntryText.Length <= 1)
            {
                return false;
            }

            oldEntryText = oldEntryText ?? string.Empty;

            // Equal lengths count as pasted, even when the texts are identical.
            if (oldEntryText.Length == newEntryText.Length)
            {
                return true;
            }

            if (System.Math.Abs(oldEntryText.Length - newEntryText.Length) > 1)
            {
                return true;
            }

            // For example, "abc" to "abxc" is one insertion, so it reads as typing and returns
            // false.
            if (IsSingleInsertionOrDeletion(oldEntryText, newEntryText))
            {
                return false;
            }

            return true;
        }

        private static bool IsSingleInsertionOrDeletion(string oldValue, string newValue)
        {
            int oldIndex = 0;
            int newIndex = 0;
            bool hasDifference = false;

            while (oldIndex < oldValue.Length || newIndex < newValue.Length)
            {
                if (oldIndex >= oldValue.Length || newIndex >= newValue.Length)
                {
                    return !hasDifference;
                }

                if (oldValue[oldIndex] == newValue[newIndex])
                {
                    oldIndex++;
                    newIndex++;
                    continue;
                }

                // A second mismatch means the strings differ by more than one character.
                if (hasDifference)
                {
                    return false;
                }

                hasDifference = true;

                // Skipping one character in the longer string lets the rest line up again, as "x"
                // does for "abc" and "abxc".
                if (oldValue.Length > newValue.Length)
                {
                    oldIndex++;
                }
                else
                {
                    newIndex++;
                }
            }

            return true;
        }
    }
}
