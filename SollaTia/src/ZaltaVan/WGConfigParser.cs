/*
 * Reads an INI-style file into named sections, each mapping a key to every value it was given, in
 * order. LoadConfig opens the file and ParseConfig walks it line by line: blank lines and ';'
 * lines are skipped, a bracketed line opens a section, and key=value lines go into the current
 * section after a trailing " #" comment is cut off. GetSection flattens each key's values into one
 * comma-separated string. Calling LoadConfig again adds to the sections already held, and a header
 * that appears again replaces that section.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SollaTia.ZaltaVan;

internal class ConfigSection
{
    /// <summary>
    /// Keeps every value of a repeated key, so two lines with the same key give a two-item list.
    /// </summary>
    public Dictionary<string, List<string>> KeyValues { get; } = new();

    public bool Contains(string key)
    {
        return KeyValues.ContainsKey(key);
    }

    public List<string> this[string key]
    {
        // A missing key yields a fresh empty list that is not stored, so adding to it does not
        // change the section.
        get => KeyValues.TryGetValue(key, out var s)
            ? s
            : new List<string>();
        set => KeyValues[key] = value;
    }
}

public class WGConfigParser
{
    public WGConfigParser(string filePath)
    {
        LoadConfig(filePath);
    }


    private Dictionary<string, ConfigSection> Sections { get; } = new();

    public void LoadConfig(string filePath)
    {
        using FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
        using StreamReader reader = new StreamReader(fileStream);
        ParseConfig(reader);
    }

    private void ParseConfig(TextReader reader)
    {
        string currentSection = null;

        while (true)
        {
            string? line = reader.ReadLine();
            if (line == null)
                break;

            line = line.Trim();

            // Пропуск пустых строк
            if (string.IsNullOrWhiteSpace(line))
                continue;

            // Пропуск строки комментариев
            if (line.StartsWith(";"))
                continue;

            // Обработка секций
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                // The brackets are removed but the name inside is not trimmed, so "[ Peer ]" gives
                // " Peer ".
                currentSection = line.Substring(1, line.Length - 2);
                // A repeated header replaces the section with an empty one and drops the keys read
                // under it earlier.
                Sections[currentSection] = new ConfigSection();
            }
            else
            {
                // Splitting into at most two parts keeps any later '=' in the value, so "Key =
                // ab==" gives key "Key" and value "ab==".
                string[] keyValue = line.Split(['='], 2);
                if (keyValue.Length != 2)
                    continue;

                string key = keyValue[0].Trim();
                string value = keyValue[1].Trim();

                // Key/value lines that come before the first section header are discarded.
                if (!string.IsNullOrEmpty(currentSection))
                {
                    value = TrimComments(value);

                    if (!Sections.ContainsKey(currentSection))
                        Sections[currentSection] = new ConfigSection();

                    if (!Sections[currentSection].KeyValues.ContainsKey(key))
                        Sections[currentSection].KeyValues[key] = new List<string>();

                    Sections[currentSection].KeyValues[key].Add(value);
                }
            }
        }
    }

    // Получить список секций
    public IEnumerable<string> GetSectionNames()
    {
        // Returns the dictionary's live key collection rather than a copy.
        return Sections.Keys;
    }

    // Получить все значения из секции
    public Dictionary<string, string> GetSection(string sectionName)
    {
        if (!Sections.TryGetValue(sectionName, out var section))
            return new Dictionary<string, string>();
        // Values of a repeated key are joined, so ["a", "b"] becomes "a, b".
        return section.KeyValues.ToDictionary(kv => kv.Key, kv => string.Join(", ", kv.Value));
    }

    // Вспомогательная функция для удаления комментариев
    private static string TrimComments(string line)
    {
        int lastIndex = line.LastIndexOf('#');
        // A '#' counts as a comment only when the last '#' has a space before it, so "abc#def" is
        // left whole; when it does count, the value is cut at the first '#'.
        if (lastIndex > 0 && line[lastIndex - 1] == ' ')
            line = line.Substring(0, line.IndexOf('#')).Trim();
        return line;
    }
}
