/*
 * Describes, as data contracts, the JSON documents the launcher handles: a manifest of versions,
 * news and files, pilot profiles, rankings, events and Discord status, plus the locally saved
 * config and per-file state. Each field maps to a JSON key through its DataMember name, which can
 * differ from the C# name. Json wraps DataContractJsonSerializer: Read deserializes a stream,
 * ReadFile opens a path and returns null when none exists, and WriteFile serializes to memory and
 * then replaces the target through a .tmp file beside it. Both directions use the simple
 * dictionary format, so string-keyed dictionaries appear as ordinary JSON objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace JaldaLix.Launcher {
    [DataContract]
    public sealed class Manifest {
        /// <summary>
        /// Initializers such as this "" apply only to objects made with new;
        /// DataContractJsonSerializer does not run them when deserializing, so a key missing from
        /// the JSON leaves its field null or zero.
        /// </summary>
        [DataMember(Name = "version")] public string Version = "";
        [DataMember(Name = "gameVersion")] public string GameVersion = "";
        /// <summary>
        /// Prefers GameVersion; when that is empty, Version is shown cut to its first 8 characters,
        /// so a 12-character version shows only 8 characters, while one of 8 or fewer shows in
        /// full.
        /// </summary>
        public string DisplayVersion => string.IsNullOrEmpty(GameVersion)
            ? (Version.Length > 8 ? Version.Substring(0, 8) : Version)
            : GameVersion;
        [DataMember(Name = "online")] public int Online;
        [DataMember(Name = "news")] public List<NewsItem> News = new List<NewsItem>();
        [DataMember(Name = "files")] public List<FileEntry> Files = new List<FileEntry>();
        /// <summary>
        /// Launcher has the same shape as the entries in Files but no default, so it is null unless
        /// the JSON supplies it.
        /// </summary>
        [DataMember(Name = "launcher")] public FileEntry Launcher;
        [DataMember(Name = "filesRequireAuth")] public bool FilesRequireAuth;
    }

    /// <summary>
    /// Carries the version, gameVersion and online keys of Manifest, without news or files.
    /// </summary>
    [DataContract]
    public sealed class BuildVersion {
        [DataMember(Name = "version")] public string Version = "";
        [DataMember(Name = "gameVersion")] public string GameVersion = "";
        [DataMember(Name = "online")] public int Online;
    }

    [DataContract]
    public sealed class PilotProfile {
        [DataMember(Name = "id")] public int Id;
        [DataMember(Name = "name")] public string Name = "";
        [DataMember(Name = "company")] public int Company;
        [DataMember(Name = "rank")] public int Rank;
        [DataMember(Name = "rankName")] public string RankName = "";
        [DataMember(Name = "level")] public int Level;
        [DataMember(Name = "experience")] public double Experience;
        [DataMember(Name = "levelFrom")] public long LevelFrom;
        [DataMember(Name = "levelTo")] public long LevelTo;
        [DataMember(Name = "credits")] public long Credits;
        [DataMember(Name = "uridium")] public long Uridium;
        [DataMember(Name = "honor")] public double Honor;
        [DataMember(Name = "premium")] public bool Premium;
        [DataMember(Name = "aliens")] public int Aliens;
        [DataMember(Name = "pilots")] public int Pilots;
        [DataMember(Name = "deaths")] public int Deaths;
        [DataMember(Name = "quests")] public int Quests;
        [DataMember(Name = "rankPoints")] public double RankPoints;
        [DataMember(Name = "ship")] public string Ship = "";
        [DataMember(Name = "shipImage")] public string ShipImage = "";
        /// <summary>
        /// The keys here match the codes in RankCategories: points, experience, honor, aliens and
        /// pilots.
        /// </summary>
        [DataMember(Name = "positions")] public Positions Positions = new Positions();
        [DataMember(Name = "total")] public int Total;
        [DataMember(Name = "since")] public string Since = "";
        [DataMember(Name = "online")] public bool Online;
        [DataMember(Name = "avatar")] public long Avatar;
        [DataMember(Name = "discord")] public string Discord = "";
        [DataMember(Name = "login")] public string Login = "";
        [DataMember(Name = "renameAfter")] public string RenameAfter = "";
    }

    [DataContract]
    public sealed class Positions {
        [DataMember(Name = "points")] public int Points;
        [DataMember(Name = "experience")] public int Experience;
        [DataMember(Name = "honor")] public int Honor;
        [DataMember(Name = "aliens")] public int Aliens;
        [DataMember(Name = "pilots")] public int Pilots;
    }

    [DataContract]
    public sealed class Ranking {
        [DataMember(Name = "company")] public int Company;
        [DataMember(Name = "total")] public int Total;
        [DataMember(Name = "by")] public string By = "";
        /// <summary>
        /// You is held apart from Entries and has no default, so it is null when the JSON omits it.
        /// </summary>
        [DataMember(Name = "you")] public RankingEntry You;
        [DataMember(Name = "entries")] public List<RankingEntry> Entries = new List<RankingEntry>();
    }

    [DataContract]
    public sealed class RankingEntry {
        [DataMember(Name = "position")] public int Position;
        [DataMember(Name = "id")] public int Id;
        [DataMember(Name = "name")] public string Name = "";
        [DataMember(Name = "company")] public int Company;
        [DataMember(Name = "rank")] public int Rank;
        [DataMember(Name = "level")] public int Level;
        [DataMember(Name = "value")] public double Value;
    }

    [DataContract]
    public sealed class EventList {
        [DataMember(Name = "events")] public List<EventInfo> Events = new List<EventInfo>();
    }

    [DataContract]
    public sealed class EventInfo {
        [DataMember(Name = "id")] public string Id = "";
        [DataMember(Name = "name")] public string Name = "";
        [DataMember(Name = "description")] public string Description = "";
        [DataMember(Name = "detail")] public string Detail = "";
        [DataMember(Name = "running")] public bool Running;
        /// <summary>
        /// Unlike the other strings, EndsUtc has no default and is null unless supplied.
        /// </summary>
        [DataMember(Name = "endsUtc")] public string EndsUtc;
    }

    [DataContract]
    public sealed class DiscordStatus {
        [DataMember(Name = "required")] public bool Required;
        [DataMember(Name = "linked")] public bool Linked;
        [DataMember(Name = "member")] public bool Member;
        [DataMember(Name = "name")] public string Name = "";
        [DataMember(Name = "invite")] public string Invite = "";
    }

    [DataContract]
    public sealed class NewsItem {
        [DataMember(Name = "date")] public string Date = "";
        [DataMember(Name = "title")] public string Title = "";
        [DataMember(Name = "text")] public string Text = "";
    }

    [DataContract]
    public sealed class FileEntry {
        [DataMember(Name = "path")] public string Path = "";
        [DataMember(Name = "size")] public long Size;
        [DataMember(Name = "sha256")] public string Sha256 = "";
    }

    [DataContract]
    public sealed class LauncherConfig {
        [DataMember(Name = "server")] public string Server = "https://your.domain.example:8090";
        [DataMember(Name = "pin")] public string Pin = "";
    }

    [DataContract]
    public sealed class LocalState {
        /// <summary>
        /// Serialized as a plain JSON object keyed by these strings because of
        /// UseSimpleDictionaryFormat.
        /// </summary>
        [DataMember(Name = "files")] public Dictionary<string, LocalFile> Files = new Dictionary<string, LocalFile>();
    }

    [DataContract]
    public sealed class LocalFile {
        [DataMember(Name = "size")] public long Size;
        [DataMember(Name = "ticks")] public long Ticks;
        [DataMember(Name = "sha256")] public string Sha256 = "";
    }

    public static class Json {
        /// <summary>
        /// Builds a new serializer on every call and casts the object that ReadObject returns;
        /// malformed input throws from ReadObject rather than yielding null.
        /// </summary>
        public static T Read<T>(Stream stream) where T : class {
            DataContractJsonSerializerSettings settings = new DataContractJsonSerializerSettings {
                UseSimpleDictionaryFormat = true
            };
            return (T)new DataContractJsonSerializer(typeof(T), settings).ReadObject(stream);
        }

        /// <summary>
        /// Returns null only when the file does not exist; an existing but malformed file still
        /// throws.
        /// </summary>
        public static T ReadFile<T>(string path) where T : class {
            if (!File.Exists(path)) return null;
            using (FileStream stream = File.OpenRead(path)) return Read<T>(stream);
        }

        /// <summary>
        /// Serializing into memory first means a serialization failure throws before any file is
        /// touched.
        /// </summary>
        public static void WriteFile<T>(string path, T value) {
            DataContractJsonSerializerSettings settings = new DataContractJsonSerializerSettings {
                UseSimpleDictionaryFormat = true
            };
            using (MemoryStream stream = new MemoryStream()) {
                new DataContractJsonSerializer(typeof(T), settings).WriteObject(stream, value);
                //write beside the target and move, never truncate the file being replaced
                string tmp = path + ".tmp";
                File.WriteAllBytes(tmp, stream.ToArray());
                // File.Move throws when the destination exists, so the old file is deleted first;
                // a leftover .tmp from an earlier run is simply overwritten by WriteAllBytes.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped; done the other way round, the
        /// backslash added before each quote would itself be doubled. For example, a"b\ becomes
        /// a\"b\\.
        /// </summary>
        public static string Escape(string s) {
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
