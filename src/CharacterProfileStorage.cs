/*
 * Keeps character profiles in one JSON file under the platform's persistent data folder. LoadAll
 * reads the whole list, SaveAll rewrites it in full, and TryImportImage turns an image file into
 * Base64 text for a profile's ImageBase64 field. None of these methods throws: failures become a
 * logged warning with an empty list, or a false result with an error string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ArchBattle
{
    [Serializable]
    public sealed class CharacterProfileData
    {
        public string Id = string.Empty;
        public bool IsEnemy;
        public int BuiltInIndex = -1;
        public string Name = string.Empty;
        public string GenderGerman = string.Empty;
        public string GenderEnglish = string.Empty;
        public string SpecialtyGerman = string.Empty;
        public string SpecialtyEnglish = string.Empty;
        public string StoryGerman = string.Empty;
        public string StoryEnglish = string.Empty;
        public string ImageSourcePath = string.Empty;
        public string ImageBase64 = string.Empty;
        /// <summary>
        /// Makes an independent instance by serializing to JSON and back, so only fields
        /// JsonUtility serializes are carried over.
        /// </summary>
        public CharacterProfileData Copy() { return JsonUtility.FromJson<CharacterProfileData>(JsonUtility.ToJson(this)); }
    }
    [Serializable] sealed class CharacterProfileCollection { public List<CharacterProfileData> Characters = new List<CharacterProfileData>(); }
    public static class CharacterProfileStorage
    {
        static string SavePath { get { return Path.Combine(Application.persistentDataPath, "characters.json"); } }
        public static List<CharacterProfileData> LoadAll()
        {
            // A missing file, a null parse result and a null Characters list each yield a new
            // empty list. Any exception is logged and also yields an empty list, so callers cannot
            // tell a broken file from no file.
            try { return File.Exists(SavePath) ? JsonUtility.FromJson<CharacterProfileCollection>(File.ReadAllText(SavePath))?.Characters ?? new List<CharacterProfileData>() : new List<CharacterProfileData>(); }
            catch (Exception exception) { Debug.LogWarning("Character profiles could not be loaded: " + exception.Message); return new List<CharacterProfileData>(); }
        }
        public static bool SaveAll(List<CharacterProfileData> characters, out string error)
        {
            // Creates the folder first if it is missing, then replaces the whole file with
            // indented JSON. On success the error is the empty string.
            try { string directory = Path.GetDirectoryName(SavePath); if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory)) Directory.CreateDirectory(directory); File.WriteAllText(SavePath, JsonUtility.ToJson(new CharacterProfileCollection { Characters = characters }, true)); error = string.Empty; return true; }
            catch (Exception exception) { error = exception.Message; return false; }
        }
        public static bool TryImportImage(string path, out string imageBase64, out string error)
        {
            imageBase64 = string.Empty;
            try {
                // Strips whitespace and then surrounding double quotes, so a pasted path in quotes
                // resolves to the bare path.
                path = (path ?? string.Empty).Trim().Trim('"');
                if (!File.Exists(path)) { error = "Datei nicht gefunden"; return false; }
                byte[] bytes = File.ReadAllBytes(path);
                // The texture only tests whether Unity can decode the bytes and is destroyed right
                // away. The stored Base64 is the untouched file content, not a re-encoded image.
                Texture2D texture = new Texture2D(2, 2);
                bool loaded = texture.LoadImage(bytes, true);
                UnityEngine.Object.Destroy(texture);
                if (!loaded) { error = "Kein unterstütztes Bildformat"; return false; }
                imageBase64 = Convert.ToBase64String(bytes);
                error = string.Empty;
                return true;
            }
            catch (Exception exception) { error = exception.Message; return false; }
        }
    }
}
