using System.Security.Cryptography;

namespace SecretsManager.Core;

public sealed record PasswordGeneratorOptions(int Length, bool Uppercase, bool Lowercase, bool Numbers, bool Symbols, bool ExcludeAmbiguous);

public static class PasswordGenerator
{
    /// <summary>
    /// The characters the generator form lists as excluded when ambiguous characters are off.
    /// </summary>
    public const string AmbiguousCharacters = "Il1Oo0B8G6S5Z2|`'\";,.:{}[]()<>\u00A0";
    private const string Upper = "ABCDEFGHIJKLMNOPQRSTUVWXYZ", Lower = "abcdefghijklmnopqrstuvwxyz", Digits = "0123456789", SymbolSet = "!@#$%^&*()-_=+[]{};:,.<>?/|~`'\"";

    /// <summary>
    /// One character from each chosen group, the rest from all of them, then shuffled, all drawn
    /// from the cryptographic random source.
    /// </summary>
    public static string Generate(PasswordGeneratorOptions options)
    {
        if (options.Length is < 8 or > 128) throw new ArgumentException("Choose a length from 8 to 128.", nameof(options));
        var groups = new[] { (options.Uppercase, Upper), (options.Lowercase, Lower), (options.Numbers, Digits), (options.Symbols, SymbolSet) }
            .Where(g => g.Item1)
            .Select(g => options.ExcludeAmbiguous ? new string(g.Item2.Where(c => AmbiguousCharacters.IndexOf(c) < 0).ToArray()) : g.Item2)
            .ToList();
        if (groups.Count == 0) throw new ArgumentException("Select at least one character group.", nameof(options));
        var all = string.Concat(groups);
        var chars = new char[options.Length];
        for (var i = 0; i < chars.Length; i++)
        {
            var pool = i < groups.Count ? groups[i] : all;
            chars[i] = pool[RandomNumberGenerator.GetInt32(pool.Length)];
        }
        RandomNumberGenerator.Shuffle(chars.AsSpan());
        try { return new string(chars); }
        finally { Array.Clear(chars, 0, chars.Length); }
    }
}
