// Stand-in for the game's own classes (global namespace and Platforms), written from the plug-in's
// calls: plain bodies that let its patches act. Not the game. Patched methods hold the calls that
// the plug-in's transpilers look for, and carry NoInlining so a patch is never inlined away.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public static class SemiFunc
{
    public static bool IsMultiplayer() => GameManager.Multiplayer();
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool IsNotMasterClient() => IsMultiplayer() && !PhotonNetwork.IsMasterClient;
    public static int PhotonViewIDPlayerAvatarLocal() => PlayerAvatar.instance.photonView.ViewID;

    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int photonID) =>
        Object.FindObjectsOfType<PlayerAvatar>().FirstOrDefault(a => a.photonView != null && a.photonView.ViewID == photonID);

    public static LayerMask LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default", "PhysGrabObject");
}

public class GameManager : MonoBehaviour
{
    public static bool Multiplayer() => PhotonNetwork.InRoom;
}

public class GameDirector : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
}

public class PlayerController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate() { }
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    internal List<PhysGrabObject> physGrabObjects = new List<PhysGrabObject>();
    private void Awake() => instance = this;
}

public class PlayerPhysPusher : MonoBehaviour { }

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PhotonView photonView;
    public PlayerPhysPusher playerPhysPusher;
    public Camera localCamera;
    private void Awake() => photonView = GetComponent<PhotonView>();
}

public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;
    public PlayerAvatar playerAvatar;
    public PhotonView photonView;
    internal bool grabbed;
    internal PhysGrabObject grabbedPhysGrabObject;
    internal float forcesDisabledUntil;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        playerAvatar = GetComponent<PlayerAvatar>();
    }

    public void OverridePhysGrabForcesDisable(float time) => forcesDisabledUntil = Time.time + time;

    public void Grab(PhysGrabObject target)
    {
        Release();
        grabbed = true;
        grabbedPhysGrabObject = target;
        target.playerGrabbing.Add(this);
    }

    public void Release()
    {
        if (grabbedPhysGrabObject != null) grabbedPhysGrabObject.playerGrabbing.Remove(this);
        grabbed = false;
        grabbedPhysGrabObject = null;
    }
}

public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    internal float timerAlterMass, timerAlterDrag, timerAlterAngularDrag, timerZeroGravity;
    internal bool dead;

    private void Awake() => rb = GetComponent<Rigidbody>();

    private void Start()
    {
        if (RoundDirector.instance != null) RoundDirector.instance.physGrabObjects.Add(this);
    }

    // Override timers run down; a dead object is deleted once no one grabs it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        timerAlterMass = Mathf.Max(0f, timerAlterMass - Time.deltaTime);
        timerAlterDrag = Mathf.Max(0f, timerAlterDrag - Time.deltaTime);
        timerAlterAngularDrag = Mathf.Max(0f, timerAlterAngularDrag - Time.deltaTime);
        timerZeroGravity = Mathf.Max(0f, timerZeroGravity - Time.deltaTime);
        if (dead && playerGrabbing.Count == 0) DestroyPhysGrabObject();
    }

    public void OverrideMass(float value, float time) { rb.mass = value; timerAlterMass = time; }
    public void OverrideDrag(float value, float time) { rb.linearDamping = value; timerAlterDrag = time; }
    public void OverrideAngularDrag(float value, float time) { rb.angularDamping = value; timerAlterAngularDrag = time; }
    public void OverrideZeroGravity(float time) { rb.useGravity = false; timerZeroGravity = time; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyPhysGrabObject() => Destroy(gameObject);
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    internal Vector3 previousVelocity, previousAngularVelocity, previousVelocityRaw;
    public bool destroyDisable;
    private PhysGrabObject physGrabObject;

    private void Awake() => physGrabObject = GetComponent<PhysGrabObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        var rb = physGrabObject.rb;
        previousVelocityRaw = rb.velocity;
        previousVelocity = rb.velocity / Time.fixedDeltaTime;
        previousAngularVelocity = rb.angularVelocity / Time.fixedDeltaTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyObject(bool effects = true, bool force = false)
    {
        if (destroyDisable && !force) return;
        physGrabObject.dead = true;
    }
}

public class PhysGrabCart : MonoBehaviour
{
    private void FixedUpdate() => CartSteer();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CartSteer() { }
}

public class PhysGrabHinge : MonoBehaviour
{
    public HingeJoint joint;
    public bool closed;
    internal bool dead;

    // A client leaves the door to the host and drops its joint; the master keeps it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        joint = GetComponent<HingeJoint>();
        if (SemiFunc.IsNotMasterClient() && joint != null)
        {
            Destroy(joint);
            joint = null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCollisionStay(Collision other) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenImpulse() => closed = false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseImpulse() => closed = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseImpulseRPC() => closed = true;
}

public class PhysGrabObjectGrabArea : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
}

public class ItemToggle : MonoBehaviour
{
    public bool toggleState;
    internal int playerTogglePhotonID;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleItem(bool toggle, int player = -1) =>
        GetComponent<PhotonView>().RPC(nameof(ToggleItemRPC), RpcTarget.All, toggle, player);

    private void ToggleItemRPC(bool toggle, int player)
    {
        toggleState = toggle;
        playerTogglePhotonID = player;
    }
}

public class ItemBattery : MonoBehaviour
{
    internal int batteryLifeInt = 6;
}

public class ItemUpgrade : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerUpgrade() { }
}

public class ItemAttributes : MonoBehaviour { }

public class ItemGunRevolver : MonoBehaviour { }

public class ItemDrone : MonoBehaviour
{
    public PhysGrabObject attachedPhysGrabObject;
}

public class Trap : MonoBehaviour { }

public class SemiAffect : MonoBehaviour
{
    public PhysGrabObject targetPhysGrabObject;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(PhysGrabObject target) => targetPhysGrabObject = target;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupSingleplayer(PhysGrabObject target) => targetPhysGrabObject = target;
}

public class ItemGun : MonoBehaviour
{
    public enum State { Idle, Shooting }

    internal State stateCurrent;
    public bool hasOneShot = true;
    public Transform gunMuzzle;
    public GameObject bulletPrefab;
    public int numberOfBullets = 1;
    public float gunRandomSpread;
    public float gunRange = 50f;
    public float shootCooldown = 0.5f;
    public float gunRecoilForce = 1f;
    internal Vector3 aimTarget;
    private float stateEnd;
    private bool lastToggle;

    // The master fires on a trigger pull: a shot, or a dry fire with an empty battery.
    private void Update()
    {
        var toggle = GetComponent<ItemToggle>();
        if (SemiFunc.IsMasterClientOrSingleplayer() && toggle != null && toggle.toggleState != lastToggle)
        {
            lastToggle = toggle.toggleState;
            bool charged = GetComponent<ItemBattery>() is var battery && battery != null && battery.batteryLifeInt > 0;
            Send(charged ? nameof(ShootRPC) : nameof(DryFireRPC));
        }
        UpdateMaster();
        AimTargetUpdate();
    }

    private void Send(string rpc, params object[] args) => GetComponent<PhotonView>().RPC(rpc, RpcTarget.All, args);

    // The master returns the gun to idle once the shot's cooldown has passed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMaster()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer() && stateCurrent == State.Shooting && Time.time >= stateEnd)
            stateCurrent = State.Idle;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AimTargetUpdate()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer() && gunMuzzle != null)
            aimTarget = gunMuzzle.position + gunMuzzle.forward * gunRange;
    }

    // Every copy plays the shot; the master also casts each bullet and places it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootRPC(PhotonMessageInfo _info)
    {
        stateCurrent = State.Shooting;
        stateEnd = Time.time + shootCooldown;
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        int mask = SemiFunc.LayerMaskGetVisionObstruct() + LayerMask.GetMask("Enemy");
        int shooter = GetComponent<ItemToggle>() is var toggle && toggle != null ? toggle.playerTogglePhotonID : -1;
        for (int i = 0; i < numberOfBullets; i++)
        {
            var dir = Quaternion.AngleAxis(Random.Range(-gunRandomSpread, gunRandomSpread) * 0.5f, gunMuzzle.right) * gunMuzzle.forward;
            bool hit = Physics.Raycast(gunMuzzle.position, dir, out var info, gunRange, mask);
            ShootBullet(hit ? info.point : gunMuzzle.position + dir * gunRange, hit, shooter, hit);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootBullet(Vector3 _endPosition, bool _hit, int _shooterViewID, bool _surfaceHit) =>
        Send(nameof(ShootBulletRPC), _endPosition, _hit, _shooterViewID, _surfaceHit);

    // The bullet's trail is drawn from the muzzle to its end.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootBulletRPC(Vector3 _endPosition, bool _hit, int _shooterViewID, bool _surfaceHit, PhotonMessageInfo _info)
    {
        if (bulletPrefab != null) Instantiate(bulletPrefab, _endPosition, Quaternion.identity, null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DryFireRPC(PhotonMessageInfo _info) => stateCurrent = State.Idle;
}

public class ItemMelee : MonoBehaviour
{
    internal float scrollRotateUpCooldown, scrollRotateDownCooldown;
    internal float swingTimer;
    internal int swingDirection;
    internal Vector3 swingRight;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer()) swingTimer = Mathf.Max(0f, swingTimer - Time.fixedDeltaTime);
        TurnWeapon();
        ScrollSwingAnimationTick();
    }

    // The master steadies the weapon between swings.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TurnWeapon()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer() && swingTimer <= 0f)
            GetComponent<Rigidbody>().angularVelocity = Vector3.zero;
    }

    // The master spins the weapon through a started swing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ScrollSwingAnimationTick()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer() && swingTimer > 0f)
            GetComponent<Rigidbody>().angularVelocity = swingRight * (swingDirection * 20f);
    }

    // In multiplayer a swing needs a sender; the master starts it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ScrollSwingStartRPC(Vector3 _right, int _direction, PhotonMessageInfo _info)
    {
        if (SemiFunc.IsMultiplayer() && _info.Sender == null) return;
        swingRight = _right;
        swingDirection = _direction;
        if (SemiFunc.IsMasterClientOrSingleplayer()) swingTimer = 0.4f;
    }

    // A scroll up or down starts a swing that way and sets that way's cooldown.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ScrollRotateLogic(float scroll)
    {
        if (scroll > 0f) scrollRotateUpCooldown = 0.5f;
        else if (scroll < 0f) scrollRotateDownCooldown = 0.5f;
    }
}

// ----- menu, game version 0.5.0 ---------------------------------------------------

public class MenuLoadingGraphics : MonoBehaviour
{
    public bool done;
    public void SetDone() => done = true;
}

public class MenuScrollBox : MonoBehaviour { }

public class MenuPageRegions : MonoBehaviour
{
    internal bool connectedToMaster;
    public MenuLoadingGraphics loadingGraphics;
    public GameObject regionPrefab;
    public Transform transformStartPosition;
    public MenuScrollBox menuScrollBox;
    public CanvasGroup scrollCanvasGroup;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }

    private void Update()
    {
        if (PhotonNetwork.NetworkingClient.State == Photon.Realtime.ClientState.ConnectedToMasterServer) connectedToMaster = true;
    }
}

public class MenuElementRegion : MonoBehaviour
{
    public TMPro.TextMeshProUGUI textName, textPing;
    public MenuPageRegions parentPage;
    internal string regionCode;
}

// This version's SteamManager has no SendSteamAuthTicket.
public class SteamManager : MonoBehaviour { }

public class DataDirector : MonoBehaviour
{
    public static DataDirector instance;
    public string photonVersion, photonAppId;
    private void Awake() => instance = this;
    public void PhotonSetVersion() => photonVersion = "0.5.0";
    public void PhotonSetAppId() => photonAppId = "stand-in";
}

namespace Platforms
{
    // The sign-in service is not rebuilt: the ticket is a plain marker.
    public class PlatformManager : MonoBehaviour
    {
        public static PlatformManager instance;
        public bool ticketSet;
        private void Awake() => instance = this;
        public void SetPhotonAuthTicket() => ticketSet = true;
    }
}
