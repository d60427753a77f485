/*
 * A Valheim anti-cheat in a single BepInEx plugin, with a client half and a server half. Awake
 * binds the config entries and applies the Harmony patches, and Game.Start registers four routed
 * RPCs. On the client, the local player's first spawn sends the server a handshake listing every
 * loaded plugin. Update then checks player state and scans OS processes on a background task, and
 * findings pass through a concurrent queue that only the main thread drains into violation RPCs.
 * On the server, the handshake marks the player verified and compares mod lists with the config;
 * violations are deduplicated, logged, relayed to admins and can kick the player. Logout clears
 * the shared caches, and a coroutine kicks connections that stay unverified after 20 seconds.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace GyattAntiCheat
{
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public class GyattAntiCheatPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also the Harmony id, and the server skips this GUID in the blacklist scan because
        /// "gyattanticheat" contains the default keyword "cheat".
        /// </summary>
        public const string ModGUID = "com.valheim.gyattanticheat";
        public const string ModName = "GyattAntiCheat";
        public const string ModVersion = "1.1.0";

        public static ManualLogSource Log;
        private Harmony _harmony;

        // Configuration
        public static ConfigEntry<bool> EnforceExactServerMods;
        public static ConfigEntry<bool> CheckMissingServerMods;
        public static ConfigEntry<string> AllowedClientOnlyMods;
        public static ConfigEntry<string> ServerOnlyMods;
        public static ConfigEntry<string> BlacklistedWords;
        public static ConfigEntry<bool> AutoKick;
        public static ConfigEntry<bool> RequireModToJoin;
        public static ConfigEntry<float> MaxAllowedSpeed;

        // Zero-Lag Queues & Async Flags
        private static readonly ConcurrentQueue<string> _violationQueue = new ConcurrentQueue<string>();
        /// <summary>
        /// Both timers accumulate Time.deltaTime and are reset to zero when their interval elapses.
        /// </summary>
        private float _stateCheckTimer = 0f;
        private float _processCheckTimer = 0f;
        /// <summary>
        /// Set on the main thread before the scan task starts and cleared in the task's finally
        /// block, so a new scan is not launched while one is still running.
        /// </summary>
        private static bool _isScanningProcesses = false;
        /// <summary>
        /// Vector3.zero means "no previous sample", so the next speed check only records a position
        /// and reports nothing.
        /// </summary>
        private static Vector3 _lastPos = Vector3.zero;

        // Server Caching Structures
        public static bool IsLocalAdmin = false;
        /// <summary>
        /// Server-side set of player names: the handshake adds them, and the 20 second check
        /// removes them as it consumes them.
        /// </summary>
        public static HashSet<string> VerifiedPlayers = new HashSet<string>();
        /// <summary>
        /// Keys of the form "playerName_reason"; a repeated key suppresses the log and admin
        /// notices but not the kick.
        /// </summary>
        private static HashSet<string> _loggedViolations = new HashSet<string>();

        private void Awake()
        {
            Log = Logger;

            EnforceExactServerMods = Config.Bind("ModSync", "EnforceServerModWhitelist", true,
                "If true, players cannot use any extra mod that is not installed on the server (except AllowedClientOnlyMods).");

            CheckMissingServerMods = Config.Bind("ModSync", "CheckMissingServerMods", true,
                "If true, players must have all mods that are installed on the server (except ServerOnlyMods).");

            AllowedClientOnlyMods = Config.Bind("ModSync", "AllowedClientOnlyMods", "org.bepinex.plugins.configurationmanager,com.bepinex.configurationmanager",
                "Comma-separated list of Mod GUIDs/Names allowed on clients even if not installed on the server.");

            ServerOnlyMods = Config.Bind("ModSync", "ServerOnlyMods", "discordconnector,server_devcommands",
                "Comma-separated list of Mod GUIDs/Names installed ONLY on the server that clients are not required to have.");

            BlacklistedWords = Config.Bind("Security", "BlacklistedKeywords", "wemod,cheatengine,cheat,trainer,sktoolbox,qol,hack,infinite,godmode",
                "Comma-separated list of restricted process names or mod keywords.");

            AutoKick = Config.Bind("Security", "AutoKickCheater", true,
                "Automatically kick non-admin players when a violation or mod mismatch is detected (Server only).");

            RequireModToJoin = Config.Bind("Security", "RequireGyattAntiCheat", true,
                "Require clients to have GyattAntiCheat installed to stay connected (Server only).");

            MaxAllowedSpeed = Config.Bind("Security", "MaxSpeedThreshold", 28.0f,
                "Maximum allowed horizontal movement speed per second.");

            _harmony = new Harmony(ModGUID);
            // PatchAll applies every [HarmonyPatch] class in this assembly, which here means the
            // nested Game, Player and ZNet patch classes below.
            _harmony.PatchAll();

            Log.LogInfo($"{ModName} v{ModVersion} Loaded!");
        }

        [HarmonyPatch(typeof(Game), "Start")]
        public static class Game_Start_Patch
        {
            /// <summary>
            /// Registered on clients and the server alike, because each side both invokes and
            /// receives some of these RPCs; the names and type arguments must match the
            /// InvokeRoutedRPC calls.
            /// </summary>
            static void Postfix()
            {
                // Register custom RPCs on both client and server early
                if (ZRoutedRpc.instance != null)
                {
                    ZRoutedRpc.instance.Register<string, string>("GyattAC_Handshake", OnServerReceiveHandshake);
                    ZRoutedRpc.instance.Register<string, string>("GyattAC_ReportViolation", OnServerReceiveViolation);
                    ZRoutedRpc.instance.Register<bool>("GyattAC_SetAdminStatus", OnClientReceiveAdminStatus);
                    ZRoutedRpc.instance.Register<string>("GyattAC_NotifyAdmin", OnAdminReceiveNotification);
                }
            }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        public static class Player_OnSpawned_Patch
        {
            /// <summary>
            /// OnSpawned fires on every respawn, so this flag limits the handshake to once per
            /// session; the Logout patch clears it.
            /// </summary>
            internal static bool _hasVerified = false;

            static void Postfix(Player __instance)
            {
                // A new life or session starts the speed check afresh
                if (__instance == Player.m_localPlayer)
                    _lastPos = Vector3.zero;

                if (__instance != Player.m_localPlayer || _hasVerified || ZNet.instance == null)
                    return;

                _hasVerified = true;

                // If we are the listen server host, we are automatically an admin
                if (ZNet.instance.IsServer())
                    GyattAntiCheatPlugin.IsLocalAdmin = true;

                // Compile list of all loaded mods on client
                List<string> modsList = new List<string>();
                foreach (var plugin in Chainloader.PluginInfos.Values)
                {
                    // Each entry is "GUID|Name" and the entries are joined with ';', which is the
                    // format OnServerReceiveHandshake splits.
                    modsList.Add($"{plugin.Metadata.GUID}|{plugin.Metadata.Name}");
                }
                string joinedMods = string.Join(";", modsList);

                long serverID = GetServerID();

                // Send handshake to the server
                ZRoutedRpc.instance.InvokeRoutedRPC(serverID, "GyattAC_Handshake", __instance.GetPlayerName(), joinedMods);
            }
        }

        [HarmonyPatch(typeof(Game), "Logout")]
        public static class Game_Logout_Patch
        {
            static void Postfix()
            {
                GyattAntiCheatPlugin.VerifiedPlayers.Clear();
                GyattAntiCheatPlugin._loggedViolations.Clear();
                GyattAntiCheatPlugin.IsLocalAdmin = false;
                Player_OnSpawned_Patch._hasVerified = false;
            }
        }

        // Force kick players who take longer than 20s to send their Gyatt handshake
        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        public static class ZNet_Connection_Patch
        {
            static void Postfix(ZNet __instance, ZNetPeer peer)
            {
                if (__instance.IsServer() && RequireModToJoin.Value)
                {
                    // The coroutine runs on the ZNet component, so it lives as long as that
                    // object.
                    __instance.StartCoroutine(CheckPlayerHandshake(peer));
                }
            }

            private static IEnumerator CheckPlayerHandshake(ZNetPeer peer)
            {
                // Grace period in which the client must spawn and send its handshake.
                yield return new WaitForSeconds(20f);

                // A peer that has gone or is not ready is left alone.
                if (peer != null && peer.IsReady())
                {
                    // Skip verification for admins
                    if (IsPeerAdmin(peer))
                        yield break;

                    string pName = peer.m_playerName;
                    // Remove both tests and consumes the entry, so a name counts as verified for
                    // one check only; an empty name is never kicked.
                    if (!string.IsNullOrEmpty(pName) && !VerifiedPlayers.Remove(pName))
                    {
                        Log.LogWarning($"[VIOLATION] Kicking '{pName}' (ID: {peer.m_socket.GetHostName()}) - Missing GyattAntiCheat client mod.");
                        ZNet.instance.Kick(pName);
                    }
                }
            }
        }

        // ==========================================
        // CLIENT SIDE MONITOR & ASYNC SCANNER
        // ==========================================
        private void Update()
        {
            // Nothing runs until a world is loaded and a local player exists.
            if (ZNet.instance == null || Player.m_localPlayer == null)
                return;

            // Admins bypass all checks entirely
            if (IsLocalAdmin || ZNet.instance.IsServer())
            {
                // Clean queue if admin (e.g. if admin started as non-admin but became admin later)
                while (_violationQueue.TryDequeue(out _)) { }
                return;
            }

            // Dispatch queued background violations on the main thread
            while (_violationQueue.TryDequeue(out string violation))
            {
                // Routed RPCs are sent only from here on the main thread; the background scan only
                // enqueues.
                SendViolationToServer(violation);
            }

            // Run lightweight player state check every 3 seconds (Main Thread)
            _stateCheckTimer += Time.deltaTime;
            // The counter is reset rather than reduced, and CheckLightweightPlayerState divides
            // distance by 3.0, which matches this interval.
            if (_stateCheckTimer >= 3.0f)
            {
                _stateCheckTimer = 0f;
                CheckLightweightPlayerState(Player.m_localPlayer);
            }

            // Run asynchronous external process scan every 30 seconds (Background Thread)
            _processCheckTimer += Time.deltaTime;
            if (_processCheckTimer >= 30.0f)
            {
                _processCheckTimer = 0f;
                RunBackgroundProcessScan();
            }
        }

        /// <summary>
        /// Each finding is queued, not sent, so Update sends it on its next frame; a cheat left on
        /// is queued again every 3 seconds.
        /// </summary>
        private void CheckLightweightPlayerState(Player p)
        {
            // God & Ghost mode checks
            if (p.InGodMode())
                _violationQueue.Enqueue("God Mode Active");

            if (p.InGhostMode())
                _violationQueue.Enqueue("Ghost Mode Active");

            if (p.IsDebugFlying())
                _violationQueue.Enqueue("Debug Fly / NoClip Active");

            // Abnormal Speed check
            Vector3 currentPos = p.transform.position;
            // Skipped for the first sample after start or respawn.
            if (_lastPos != Vector3.zero)
            {
                // Y is flattened, so only horizontal movement counts; falling or climbing is
                // ignored. Example: 90 m covered in 3 s gives 30 m/s, above the default 28.
                float dist = Vector3.Distance(new Vector3(_lastPos.x, 0f, _lastPos.z), new Vector3(currentPos.x, 0f, currentPos.z));
                float speed = dist / 3.0f;
                // Speeds of 200 m/s or more (600 m per interval) are not reported, nor is any
                // movement while the game says the player is teleporting.
                if (speed > MaxAllowedSpeed.Value && speed < 200f && !p.IsTeleporting())
                {
                    _violationQueue.Enqueue($"Abnormal Movement Speed ({speed:F1} m/s)");
                }
            }
            _lastPos = currentPos;
        }

        private void RunBackgroundProcessScan()
        {
            if (_isScanningProcesses || IsLocalAdmin)
                return;

            _isScanningProcesses = true;

            // Extract values on main thread to prevent thread access exceptions
            string[] badWords = BlacklistedWords.Value.ToLower().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();

            Task.Run(() =>
            {
                try
                {
                    Process[] processes = Process.GetProcesses();
                    foreach (Process p in processes)
                    {
                        try
                        {
                            string pName = p.ProcessName.ToLower();
                            string wTitle = p.MainWindowTitle.ToLower();

                            foreach (string word in badWords)
                            {
                                // A substring match on the lower-cased process name or non-empty
                                // window title; break limits it to one entry per process even when
                                // several keywords match.
                                if (pName.Contains(word) || (!string.IsNullOrEmpty(wTitle) && wTitle.Contains(word)))
                                {
                                    _violationQueue.Enqueue($"Restricted Process Detected: {p.ProcessName}");
                                    break;
                                }
                            }
                        }
                        catch { } // Ignore protected/inaccessible system processes
                        finally
                        {
                            // Each Process wraps an OS handle and is disposed whether or not
                            // reading it failed.
                            p.Dispose();
                        }
                    }
                }
                catch { }
                finally
                {
                    // Cleared in finally so an exception in GetProcesses does not block every
                    // later scan.
                    _isScanningProcesses = false;
                }
            });
        }

        private static long GetServerID()
        {
            if (ZNet.instance != null && ZNet.instance.GetServerPeer() != null)
            {
                // The uid of the server peer is the target for all client-to-server RPCs.
                return ZNet.instance.GetServerPeer().m_uid;
            }
            return 0L; // Routes to the host on a self-hosted server
        }

        private void SendViolationToServer(string reason)
        {
            // Also rechecks admin status, since a queued violation may be sent after the server
            // has granted admin.
            if (ZRoutedRpc.instance == null || Player.m_localPlayer == null || IsLocalAdmin)
                return;

            string pName = Player.m_localPlayer.GetPlayerName();
            long serverID = GetServerID();
            ZRoutedRpc.instance.InvokeRoutedRPC(serverID, "GyattAC_ReportViolation", pName, reason);
        }

        private static void OnClientReceiveAdminStatus(long sender, bool isAdmin)
        {
            // Sent only by the server's handshake for admin peers; once true, Update stops all
            // checks and discards queued findings.
            IsLocalAdmin = isAdmin;
            if (isAdmin)
            {
                Log.LogInfo("[GYATT-AC] Admin privileges granted by server. Anti-cheat checks bypassed.");
            }
        }

        // ==========================================
        // SERVER LOGIC & MOD VERIFICATION
        // ==========================================
        private static bool IsPeerAdmin(ZNetPeer peer)
        {
            if (peer == null || ZNet.instance == null || ZNet.instance.GetAdminList() == null)
                return false;

            // Admin status is the socket host name found in the server's admin list.
            string peerHost = peer.m_socket.GetHostName();
            return ZNet.instance.GetAdminList().Contains(peerHost);
        }

        /// <summary>
        /// The server's own name for the connection wins over the client-reported one, falling back
        /// to the host name; with no peer, as for the listen-server host, the reported name is
        /// used.
        /// </summary>
        private static string GetPeerPlayerName(ZNetPeer peer, string reportedName)
        {
            if (peer == null)
                return reportedName;
            return !string.IsNullOrEmpty(peer.m_playerName) ? peer.m_playerName : peer.m_socket.GetHostName();
        }

        private static void OnServerReceiveHandshake(long senderPeerID, string playerName, string modListRaw)
        {
            // Clients register this handler too, but only the server acts on it.
            if (!ZNet.instance.IsServer())
                return;

            // Identify sender peer details & admin status
            ZNetPeer senderPeer = ZNet.instance.GetPeer(senderPeerID);
            playerName = GetPeerPlayerName(senderPeer, playerName);

            // Register player as verified so they pass the 20s check!
            VerifiedPlayers.Add(playerName);

            // Parse player mods
            Dictionary<string, string> clientMods = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Example: "a.b|Foo;c" yields {a.b: Foo, c: c}; keys ignore case and a duplicate GUID
            // overwrites the earlier entry.
            string[] rawMods = modListRaw.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var entry in rawMods)
            {
                string[] parts = entry.Split('|');
                if (parts.Length >= 2)
                    clientMods[parts[0].Trim()] = parts[1].Trim();
                else
                    clientMods[entry.Trim()] = entry.Trim();
            }

            // Get server loaded mods
            Dictionary<string, string> serverMods = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var plugin in Chainloader.PluginInfos.Values)
            {
                serverMods[plugin.Metadata.GUID] = plugin.Metadata.Name;
            }

            // "LocalHost" marks a handshake with no matching peer, such as the listen-server
            // host's own.
            string socketIP = senderPeer != null ? senderPeer.m_socket.GetHostName() : "LocalHost";
            bool isAdmin = IsPeerAdmin(senderPeer);

            if (isAdmin)
            {
                Log.LogInfo($"[ADMIN JOIN] Admin '{playerName}' (ID: {socketIP}) connected with {clientMods.Count} mods: [{string.Join(", ", clientMods.Values)}] -> Bypassed all checks.");
                // Tells the client it is an admin so it stops checking and reporting.
                ZRoutedRpc.instance.InvokeRoutedRPC(senderPeerID, "GyattAC_SetAdminStatus", true);
                return; // Admin bypasses all verification checks entirely
            }

            Log.LogInfo($"[PLAYER JOIN] Player '{playerName}' (ID: {socketIP}) connected with {clientMods.Count} mods: [{string.Join(", ", clientMods.Values)}]");

            // Parse configuration whitelists
            string[] allowedClientOnly = AllowedClientOnlyMods.Value.ToLower().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();
            string[] serverOnlyMods = ServerOnlyMods.Value.ToLower().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();

            // 1. Check for Exact Mod Sync
            if (EnforceExactServerMods.Value)
            {
                List<string> extraMods = new List<string>();
                foreach (var kvp in clientMods)
                {
                    string guid = kvp.Key;
                    string name = kvp.Value;

                    if (!serverMods.ContainsKey(guid))
                    {
                        // A GUID missing from the server passes if any allowed entry is a
                        // substring of its GUID or name.
                        bool isAllowed = allowedClientOnly.Any(allow => guid.ToLower().Contains(allow) || name.ToLower().Contains(allow));
                        if (!isAllowed)
                        {
                            extraMods.Add($"{name} ({guid})");
                        }
                    }
                }

                if (extraMods.Count > 0)
                {
                    OnServerReceiveViolation(senderPeerID, playerName, $"Unauthorized Extra Mods (Not on Server): {string.Join(", ", extraMods)}");
                    return;
                }
            }

            // 2. Check for Missing Server Mods
            if (CheckMissingServerMods.Value)
            {
                List<string> missingMods = new List<string>();
                foreach (var kvp in serverMods)
                {
                    string guid = kvp.Key;
                    string name = kvp.Value;

                    if (!clientMods.ContainsKey(guid))
                    {
                        // The reverse of the check above: a server mod the client lacks is excused
                        // when a ServerOnlyMods entry is a substring of its GUID or name.
                        bool isServerOnly = serverOnlyMods.Any(srvOnly => guid.ToLower().Contains(srvOnly) || name.ToLower().Contains(srvOnly));
                        if (!isServerOnly)
                        {
                            missingMods.Add($"{name} ({guid})");
                        }
                    }
                }

                if (missingMods.Count > 0)
                {
                    OnServerReceiveViolation(senderPeerID, playerName, $"Missing Required Server Mods: {string.Join(", ", missingMods)}");
                    return;
                }
            }

            // 3. Check for Blacklisted Mods
            string[] badWords = BlacklistedWords.Value.ToLower().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var kvp in clientMods)
            {
                string guid = kvp.Key;
                string name = kvp.Value;
                if (guid.Equals(ModGUID, StringComparison.OrdinalIgnoreCase))
                    continue;
                // Name and GUID are joined so a keyword found in either one matches.
                string compare = (name + " " + guid).ToLower();

                foreach (string word in badWords)
                {
                    if (!string.IsNullOrWhiteSpace(word) && compare.Contains(word.Trim()))
                    {
                        OnServerReceiveViolation(senderPeerID, playerName, $"Blacklisted Mod Installed: {name}");
                        return;
                    }
                }
            }

            Log.LogInfo($"[MOD SYNC OK] Player '{playerName}' (ID: {socketIP}) passed all mod verification checks.");
        }

        /// <summary>
        /// Reached from a client's GyattAC_ReportViolation RPC and by direct calls from the
        /// handshake checks.
        /// </summary>
        private static void OnServerReceiveViolation(long senderPeerID, string playerName, string violationReason)
        {
            if (!ZNet.instance.IsServer())
                return;

            // Sanity check: true admins cannot be kicked remotely
            ZNetPeer peer = ZNet.instance.GetPeer(senderPeerID);
            // Reports for admin peers are dropped whoever sent them.
            if (IsPeerAdmin(peer))
                return;

            playerName = GetPeerPlayerName(peer, playerName);

            string socketIP = peer != null ? peer.m_socket.GetHostName() : "Unknown";

            // Deduplicate notifications
            string violationKey = $"{playerName}_{violationReason}";
            if (!_loggedViolations.Contains(violationKey))
            {
                _loggedViolations.Add(violationKey);
                string adminMsg = $"[VIOLATION] Player: '{playerName}' (ID: {socketIP}) | Reason: {violationReason}";
                
                // Log to console
                Log.LogWarning(adminMsg);

                // Notify server host
                OnAdminReceiveNotification(0L, adminMsg);

                // Notify all online admins
                foreach (ZNetPeer p in ZNet.instance.GetPeers())
                {
                    // Each connected admin peer gets the message through a routed RPC.
                    if (IsPeerAdmin(p))
                    {
                        ZRoutedRpc.instance.InvokeRoutedRPC(p.m_uid, "GyattAC_NotifyAdmin", adminMsg);
                    }
                }
            }

            // The kick runs on every report, even when the notification above was suppressed as a
            // duplicate.
            if (AutoKick.Value)
            {
                Log.LogWarning($"[ACTION] Kicking '{playerName}' (ID: {socketIP}) due to violation: {violationReason}");
                ZNet.instance.Kick(playerName);
            }
        }

        private static void OnAdminReceiveNotification(long sender, string message)
        {
            // Only admins and the server show notifications; anyone else who receives one ignores
            // it.
            if (!IsLocalAdmin && (ZNet.instance == null || !ZNet.instance.IsServer()))
                return;

            // A dedicated server has no local player, so there the message reaches only the log.
            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, $"<color=red>{message}</color>");
                Chat.instance?.AddString("[GYATT-AC]", $"<color=red>{message}</color>", Talker.Type.Normal);
            }
        }
    }
}
