using UnityEngine;

namespace PeldeBex.Althing
{
    /// <summary>
    /// The window's own key reads. While the window blocks input the ZInput patches answer false
    /// to the game; a raised Bypass lets these reads through.
    /// </summary>
    internal static class AlthingInput
    {
        /// <summary>Nonzero while one of the window's own reads runs.</summary>
        internal static int Bypass;

        internal static bool KeyDown(KeyCode key)
        {
            Bypass++;
            try
            {
                return ZInput.GetKeyDown(key);
            }
            finally
            {
                Bypass--;
            }
        }
    }
}
