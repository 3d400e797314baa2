// Stand-in for the Mod Menu plug-in (an in-game settings menu for the game's mods): a working
// replacement of its API. Mods add buttons and settings to a tab; pressing a button checks host and
// in-game, then shows the button's reason it can't run or runs it and shows its answer; setting a
// value changes the config entry (a host setting only on the host).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Unity.Netcode;

namespace ModMenu
{
    [BepInPlugin("zenlebex.lethalcompany.modmenu", "Mod Menu", "1.0.0")]
    public class Plugin : BaseUnityPlugin { }

    public static class MenuApi
    {
        private class Entry
        {
            public string Tab, Label, Note;
            public bool Host, InGame, Tuning;
            public Func<string> Run, Unavailable, Show;
            public Action<string> Set;
        }

        private static readonly List<Entry> Entries = new();
        private static bool _tuning;
        private static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        private static bool IsClient => NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening && !IsHost;

        public static void Button(string tab, string label, Func<string> onClick, bool requiresHost = false,
            bool requiresInGame = false, Func<string> unavailable = null) =>
            Entries.Add(new Entry { Tab = tab, Label = label, Run = onClick, Host = requiresHost, InGame = requiresInGame, Unavailable = unavailable });

        public static void Setting<T>(string tab, ConfigEntry<T> entry, string label, bool host = true, string note = null) =>
            Entries.Add(new Entry
            {
                Tab = tab, Label = label, Note = note, Host = host, Tuning = _tuning, Show = () => Convert.ToString(entry.Value, CultureInfo.InvariantCulture),
                Set = text => entry.Value = (T)Convert.ChangeType(text switch { "on" => "true", "off" => "false", _ => text }, typeof(T), CultureInfo.InvariantCulture),
            });

        /// <summary>The settings added inside go under the tab's tuning section.</summary>
        public static void Tuning(Action settings)
        {
            _tuning = true;
            try { settings(); }
            finally { _tuning = false; }
        }

        // ---- what the player does in the menu (stand-in only) ----

        public static string List() => string.Join("\n", Entries.GroupBy(e => e.Tab).Select(tab => $"[{tab.Key}]\n" + string.Join("\n",
            tab.Select(e => e.Run != null ? $"  ({e.Label})" : $"  {(e.Tuning ? "tuning: " : "")}{e.Label} = {e.Show()}{(e.Host ? " (host)" : "")}{(e.Note != null ? $"  - {e.Note}" : "")}"))));

        public static string Press(string label)
        {
            var e = Entries.FirstOrDefault(x => x.Run != null && x.Label == label);
            if (e == null) return $"no button \"{label}\"";
            string why = e.Unavailable?.Invoke()
                ?? (e.InGame && StartOfRound.Instance == null ? "not in a game" : e.Host && !IsHost ? "host only" : null);
            return why ?? e.Run() ?? "nothing happened";
        }

        public static string Set(string label, string value)
        {
            var e = Entries.FirstOrDefault(x => x.Set != null && x.Label == label);
            if (e == null) return $"no setting \"{label}\"";
            if (e.Host && IsClient) return $"{label}: only the host can change this";
            try { e.Set(value.Trim().ToLowerInvariant()); }
            catch (FormatException) { return $"{label}: \"{value}\" is not a value for it"; }
            return $"{label} = {e.Show()}";
        }
    }
}
