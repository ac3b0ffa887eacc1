/*
 * Declares texture compression format codes, a name-and-format pair, and a static manager API
 * whose methods return fixed values: the feature reports off, download limits are zero, the group
 * index is -1, and the pre-download calls and the group list return null. Setters discard their
 * arguments, so no state carries between calls.
 */
namespace UnityEngine.TextureManager
{
    public enum TextureMultiFormat
    {
        DXT_Automatic = 1,
        ETC2_Automatic = 3,
        ASTC_Automatic = 4,

        ASTC_4x4 = 48,
        ASTC_5x5 = 49,
        ASTC_6x6 = 50,
        ASTC_8x8 = 51,
        ASTC_10x10 = 52,
        ASTC_12x12 = 53,

        ASTC_HDR_4x4 = 66,
        ASTC_HDR_5x5 = 67,
        ASTC_HDR_6x6 = 68,
        ASTC_HDR_8x8 = 69,
        ASTC_HDR_10x10 = 70,
        ASTC_HDR_12x12 = 71
    }

    public struct TextureFormatGroup
    {
        private string m_Name;
        private int m_Format;

        public string name { get { return m_Name; } }

        /// <summary>
        /// The stored int is cast on read, so a default instance reports 0, which matches no named
        /// member.
        /// </summary>
        public TextureMultiFormat format { get { return (TextureMultiFormat)m_Format; } }
    };

    public class TextureManager
    {
        public static bool GetUseTextureManager()
        {
            return false;
        }

        public static string GetUrlRoot() { return ""; }

        public static void SetUrlRoot(string url) { }

        /// <summary>
        /// Callers get null, not an operation to yield on, so they must check before awaiting.
        /// </summary>
        public static AsyncOperation PreDownloadTextureAsync(GameObject go)
        {
            return null;
        }

        public static AsyncOperation PreDownloadTextureAsync(Texture2D texture)
        {
            return null;
        }

        public static void SetCurrentGroup(int groupIndex) { }

        public static int GetCurrentGroup() { return -1; }

        public static int GetMaxDownloadCount() { return 0; }

        public static void SetMaxDownloadCount(int maxDownloadCount) { }

        public static int GetMaxDownloadRetryCount() { return 0; }

        public static void SetMaxDownloadRetryCount(int maxDownloadRetryCount) { }

        /// <summary>
        /// Returns null rather than an empty array, so loops over the result need a null check.
        /// </summary>
        public static TextureFormatGroup[] GetTextureFormatGroups()
        {
            return null;
        }
    }
}
