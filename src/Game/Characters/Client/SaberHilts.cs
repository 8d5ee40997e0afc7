/*
 * Maps a hilt index to a prefab key and a display name through two parallel arrays, sending any
 * out-of-range index to the default hilt 0.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
    /// <summary>
    /// The cosmetic hilt set: prefab keys and display names by hilt index.
    /// </summary>
    internal static class SaberHilts
    {
		public const int k_DefaultHilt = 0;

		/// <summary>
		/// Count follows the prefab table; s_DisplayNames must hold the same number of entries,
		/// since both are read with the same normalized index.
		/// </summary>
		public static int Count
		{
			get { return s_PrefabKeys.Length; }
		}

		public static string GetPrefabKey(int hilt)
		{
			return s_PrefabKeys[Normalize(hilt)];
		}

		public static string GetDisplayName(int hilt)
		{
			return s_DisplayNames[Normalize(hilt)];
		}

		public static int Normalize(int hilt)
		{
			// For example, -1 and 4 both become 0.
			return hilt < 0 || hilt >= s_PrefabKeys.Length ? k_DefaultHilt : hilt;
		}

		private static readonly string[] s_PrefabKeys =
		{
			"models/weapons/saber",
			"models/weapons2/saber_luke/saber_w",
			"models/weapons2/saber_desann/saber_w",
			"models/weapons2/saber_reborn/saber_w",
		};

		private static readonly string[] s_DisplayNames =
		{
			"Kyle",
			"Luke",
			"Desann",
			"Reborn",
		};
	}
}
