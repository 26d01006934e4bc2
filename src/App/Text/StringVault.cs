using System;

namespace App.Text
{
    // Stand-in for the code's hidden strings, which are not recovered here: each method returns the
    // environment variable of its own name, empty when unset. A deployment supplies the texts.
    static class StringVault
    {
        private static string Text(string name)
        {
            return Environment.GetEnvironmentVariable(name) ?? "";
        }

        public static string DecodeTextAt584x68() => Text(nameof(DecodeTextAt584x68));
        public static string DecodeTextAt904x72() => Text(nameof(DecodeTextAt904x72));
        public static string DecodeTextAt1370x110() => Text(nameof(DecodeTextAt1370x110));
        public static string DecodeTextAt1072x20() => Text(nameof(DecodeTextAt1072x20));
        public static string DecodeTextAt652x26() => Text(nameof(DecodeTextAt652x26));
        public static string DecodeTextAt144x90() => Text(nameof(DecodeTextAt144x90));
        public static string DecodeTextAt774x58() => Text(nameof(DecodeTextAt774x58));
        public static string DecodeTextAt786x46() => Text(nameof(DecodeTextAt786x46));
    }
}
