// Stand-in for Steamworks.NET: the processes of this machine share a Steam lobby through a folder
// under the temp directory. Each process is one Steam user, its id made from its process id; it
// has one file in the lobby's folder, named by its join time and id, holding its persona name and
// then its member data as key=value lines. A member whose process has ended has left.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Steamworks
{
    public struct CSteamID
    {
        public static readonly CSteamID Nil = new CSteamID();

        public ulong m_SteamID;

        public CSteamID(ulong steamID) { m_SteamID = steamID; }

        public bool IsValid() => m_SteamID != 0;
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID() => new CSteamID(SteamMatchmaking.FirstUserId + (ulong)Environment.ProcessId);
    }

    public static class SteamFriends
    {
        public static string GetFriendPersonaName(CSteamID steamIDFriend) =>
            SteamMatchmaking.Read(steamIDFriend).FirstOrDefault() ?? "";
    }

    public static class SteamMatchmaking
    {
        internal const ulong FirstUserId = 76561190000000000;
        static CSteamID lobby;
        static string folder;
        static string ownFile;

        /// <summary>Enters the lobby of this name; creating it first sends away whoever was
        /// left in it.</summary>
        internal static CSteamID Join(string lobbyName, string personaName, bool create)
        {
            folder = Path.Combine(Path.GetTempPath(), "steam-lobby-" + lobbyName);
            Directory.CreateDirectory(folder);
            if (create)
                foreach (var file in Directory.GetFiles(folder)) File.Delete(file);
            ulong id = 109775240000000000;
            foreach (char c in lobbyName) id = unchecked(id * 31 + c);
            lobby = new CSteamID(id);
            ownFile = Path.Combine(folder, $"{DateTime.UtcNow.Ticks:D20}_{SteamUser.GetSteamID().m_SteamID}");
            Write(new[] { personaName });
            return lobby;
        }

        public static int GetNumLobbyMembers(CSteamID steamIDLobby) => Members(steamIDLobby).Length;

        public static CSteamID GetLobbyMemberByIndex(CSteamID steamIDLobby, int iMember) =>
            new CSteamID(IdOf(Members(steamIDLobby)[iMember]));

        /// <summary>The member's value for the key, or "" when it has none.</summary>
        public static string GetLobbyMemberData(CSteamID steamIDLobby, CSteamID steamIDUser, string pchKey)
        {
            if (!steamIDLobby.Equals(lobby)) return "";
            string prefix = pchKey + "=";
            return Read(steamIDUser).Skip(1).Where(l => l.StartsWith(prefix)).Select(l => l.Substring(prefix.Length))
                .FirstOrDefault() ?? "";
        }

        public static void SetLobbyMemberData(CSteamID steamIDLobby, string pchKey, string pchValue)
        {
            if (!steamIDLobby.Equals(lobby)) return;
            Write(File.ReadAllLines(ownFile).Where(l => !l.StartsWith(pchKey + "=")).Append(pchKey + "=" + pchValue));
        }

        internal static string[] Read(CSteamID member)
        {
            var file = Members(lobby).FirstOrDefault(f => IdOf(f) == member.m_SteamID);
            try { return file == null ? new string[0] : File.ReadAllLines(file); }
            catch (FileNotFoundException) { return new string[0]; }
        }

        static void Write(IEnumerable<string> lines)
        {
            File.WriteAllLines(ownFile + ".tmp", lines);
            File.Move(ownFile + ".tmp", ownFile, true);
        }

        /// <summary>The members' files in the order they joined.</summary>
        static string[] Members(CSteamID steamIDLobby) => !steamIDLobby.IsValid() || !steamIDLobby.Equals(lobby)
            ? new string[0]
            : Directory.GetFiles(folder).Where(f => !f.EndsWith(".tmp") && Alive(IdOf(f))).OrderBy(f => f, StringComparer.Ordinal).ToArray();

        static ulong IdOf(string file) => ulong.Parse(Path.GetFileName(file).Split('_')[1]);

        static bool Alive(ulong steamID)
        {
            try
            {
                using (Process.GetProcessById((int)(steamID - FirstUserId))) return true;
            }
            catch (ArgumentException) { return false; }
        }
    }
}
