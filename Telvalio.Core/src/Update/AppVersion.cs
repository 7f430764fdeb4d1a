using System;
using System.Globalization;

namespace Telvalio.Core.Update
{
    /// <summary>
    /// Versione numerica "major.minor.patch[.build]" (prefisso "v" ammesso), confrontata parte per parte.
    /// </summary>
    public sealed class AppVersion : IComparable<AppVersion>
    {
        private readonly int[] _parts;

        private AppVersion(int[] parts)
        {
            _parts = parts;
        }

        public static bool TryParse(string? text, out AppVersion version)
        {
            version = null!;
            if (string.IsNullOrWhiteSpace(text)) return false;
            var pieces = text.Trim().TrimStart('v', 'V').Split('.');
            if (pieces.Length > 4) return false;
            // Missing parts count as 0, so "1.2" equals "1.2.0".
            var parts = new int[4];
            for (var i = 0; i < pieces.Length; i++)
            {
                if (!int.TryParse(pieces[i], NumberStyles.None, CultureInfo.InvariantCulture, out parts[i]))
                    return false;
            }
            version = new AppVersion(parts);
            return true;
        }

        public int CompareTo(AppVersion? other)
        {
            if (other is null) return 1;
            for (var i = 0; i < _parts.Length; i++)
            {
                var c = _parts[i].CompareTo(other._parts[i]);
                if (c != 0) return c;
            }
            return 0;
        }

        public static bool operator <(AppVersion a, AppVersion b) => a.CompareTo(b) < 0;
        public static bool operator >(AppVersion a, AppVersion b) => a.CompareTo(b) > 0;
        public static bool operator <=(AppVersion a, AppVersion b) => a.CompareTo(b) <= 0;
        public static bool operator >=(AppVersion a, AppVersion b) => a.CompareTo(b) >= 0;

        public override bool Equals(object? obj) => obj is AppVersion v && CompareTo(v) == 0;

        public override int GetHashCode() => HashCode.Combine(_parts[0], _parts[1], _parts[2], _parts[3]);

        /// <summary>Three parts, plus the fourth only when it is set.</summary>
        public override string ToString() =>
            _parts[3] == 0
                ? $"{_parts[0]}.{_parts[1]}.{_parts[2]}"
                : $"{_parts[0]}.{_parts[1]}.{_parts[2]}.{_parts[3]}";
    }
}
