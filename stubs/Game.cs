// Stand-in for the game's own classes that the plugin patches and reads: the round flow
// (GameControl, VersusControl), the traps (ProjectileLauncher, HockeyShooter), the lobby and its
// network (LobbyManager, SteamMatchmaker, Matchmaker), the modifiers and the characters. Written
// from the plugin's calls, as plain as the plugin's jobs allow. The methods that the plugin
// patches are kept from being inlined, so that a patch holds wherever they are called from.
using System.Linq;
using System.Runtime.CompilerServices;
using Steamworks;
using UnityEngine;
using UnityEngine.Networking;

public class GameControl : NetworkBehaviour
{
    public enum GamePhase { Place, Play, Score, End_Game }

    protected GamePhase phase;

    /// <summary>Host: sends the phase to every client and enters it too.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CallRpcStartPhase(GamePhase phase)
    {
        LobbyManager.instance.SendPhase(phase);
        RpcStartPhase(phase);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcStartPhase(GamePhase phase)
    {
        this.phase = phase;
        if (phase == GamePhase.Play || phase == GamePhase.End_Game) ToPlayMode();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ToPlayMode() { }
}

public class VersusControl : GameControl
{
    /// <summary>Seconds from the start of play until the traps go live.</summary>
    public float WaitTime = 2f;
    private float readyTimer;
    private bool runStarted;

    void Awake() => Time.maximumDeltaTime = 0.05f;

    public override void ToPlayMode()
    {
        base.ToPlayMode();
        readyTimer = 0f;
        runStarted = false;
    }

    void Update()
    {
        if (phase == GamePhase.Play) DoPlayMode();
        else if (phase == GamePhase.End_Game) DoSuddenDeath();
        else if (runStarted)
        {
            runStarted = false;
            Arm(false);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void DoPlayMode() => CountDown();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void DoSuddenDeath() => CountDown();

    void CountDown()
    {
        if (runStarted) return;
        readyTimer += Time.deltaTime;
        if (readyTimer < WaitTime) return;
        runStarted = true;
        Arm(true);
    }

    static void Arm(bool on)
    {
        foreach (var launcher in FindObjectsOfType<ProjectileLauncher>())
            if (on) launcher.Activate();
            else launcher.Active = false;
        foreach (var shooter in FindObjectsOfType<HockeyShooter>()) shooter.Active = on;
    }
}

public class ProjectileLauncher : MonoBehaviour
{
    public int ID;
    public float interval = 2f;
    public float firstShotDelay;
    public float initialDelay;
    /// <summary>The game's own timer: seconds since the last shot.</summary>
    public float lastShot;
    public Animator ShootAnimator;
    public GameObject Ammo;
    public bool shooting;
    public bool Active;
    public bool Paused;
    private int projectileCounter;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() => lastShot = -initialDelay - firstShotDelay;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Activate() => Active = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void FixedUpdate()
    {
        if (!Active || Paused) return;
        lastShot += Time.fixedDeltaTime;
        if (lastShot < interval / Modifiers.GetInstance().RateOfFire) return;
        lastShot = 0f;
        shooting = true;
        if (ShootAnimator != null) ShootAnimator.SetTrigger("Shoot");
        ShootProjectile();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootProjectile()
    {
        projectileCounter++;
        shooting = false;
    }
}

public class HockeyShooter : MonoBehaviour
{
    public int ID;
    public float interval = 3f;
    public bool Active;
    float sinceShot;

    void FixedUpdate()
    {
        if (!Active) return;
        sinceShot += Time.fixedDeltaTime;
        if (sinceShot >= interval) ShootProjectile();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootProjectile() => sinceShot = 0f;
}

public class Modifiers
{
    static readonly Modifiers instance = new Modifiers();

    public float RateOfFire = 1f;
    public float GameSpeed = 1f;

    public static Modifiers GetInstance() => instance;
}

public class Character : NetworkBehaviour { }

/// <summary>Starts a host or a client and carries the host's phases to the clients.</summary>
public class LobbyManager : MonoBehaviour
{
    const short PhaseMsgType = 100;

    public static LobbyManager instance;
    public NetworkClient client;
    public bool IsHost;

    public int NumActiveConnections => NetworkServer.connections.Count(c => c != null);
    public int CurrentPing => client == null ? 0 : (int)(client.rtt * 1000);

    void Awake() => instance = this;

    public void StartHost(int port) => IsHost = NetworkServer.Listen(port);

    public void StartClient(string address, int port)
    {
        client = new NetworkClient();
        client.RegisterHandler(PhaseMsgType, msg =>
            FindObjectOfType<GameControl>().RpcStartPhase((GameControl.GamePhase)msg.ReadMessage<PhaseMessage>().Phase));
        client.Connect(address, port);
    }

    public int CountClients() => NetworkServer.connections.Count(c => c != null && c.hostId != -1);

    internal void SendPhase(GameControl.GamePhase phase)
    {
        foreach (var conn in NetworkServer.connections.Where(c => c != null))
            conn.Send(PhaseMsgType, new PhaseMessage { Phase = (int)phase });
    }

    class PhaseMessage : MessageBase
    {
        public int Phase;
        public override void Serialize(NetworkWriter writer) => writer.Write(Phase);
        public override void Deserialize(NetworkReader reader) => Phase = reader.ReadInt32();
    }
}

public class SteamMatchmaker : MonoBehaviour
{
    public SteamLobby SteamLobby;

    /// <summary>Opens (the host) or enters the Steam lobby of this name.</summary>
    public void EnterLobby(string lobbyName, string playerName, bool create)
    {
        SteamLobby = new SteamLobby { LobbyID = SteamMatchmaking.Join(lobbyName, playerName, create) };
        Matchmaker.CurrentMatchmakingLobby = new MatchmakingLobby();
    }
}

public class SteamLobby
{
    public CSteamID LobbyID;

    public bool IsValid() => LobbyID.IsValid();
}

public static class Matchmaker
{
    public static MatchmakingLobby CurrentMatchmakingLobby;
}

public class MatchmakingLobby { }
