using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace System.Text.RegularExpressions
{
    /// <summary>
    /// .NET 7's regex source generator does not run for .NET Framework: each partial method below builds
    /// its Regex once from the pattern in this attribute on its own declaration.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class GeneratedRegexAttribute(string pattern, RegexOptions options = RegexOptions.None) : Attribute
    {
        static readonly ConcurrentDictionary<(Type Type, string Method), Regex> Built = new();
        internal static Regex For(Type type, [CallerMemberName] string method = "") => Built.GetOrAdd((type, method), key => key.Type.GetMethod(key.Method, BindingFlags.NonPublic | BindingFlags.Static)!.GetCustomAttribute<GeneratedRegexAttribute>()!.Create());
        Regex Create() => new(pattern, options);
    }
}

namespace MallDrivers
{
    public static partial class Hardware { private static partial Regex IdPattern() => GeneratedRegexAttribute.For(typeof(Hardware)); }

    public static partial class Validation
    {
        private static partial Regex IdPattern() => GeneratedRegexAttribute.For(typeof(Validation));
        private static partial Regex FilenamePattern() => GeneratedRegexAttribute.For(typeof(Validation));
        private static partial Regex ReleasePattern() => GeneratedRegexAttribute.For(typeof(Validation));
    }
}
