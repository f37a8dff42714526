/*
 * Holds the scene-wide configuration and references used by both client and server, and runs the
 * parts both sides need. Awake builds the entity and static-prefab lookup tables, stances, input
 * bindings and the sky state. InitializeClient and InitializeServer then destroy what their side
 * does not use, so svManager, clManager, spawnT, mapT and the sky transforms may be null
 * afterwards. InitializeNetwork must run before StartHost, which must run before Saturation. On
 * clients, FixedUpdate drives sky, weather, ocean and traffic lights from the shared clock in
 * time, which ClUpdateTime resynchronizes. CloneInterior copies an apartment interior into a place
 * lower down.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public class ShManager: MonoBehaviour
{
    // COMPONENTS BEG //

    // General
    public ClManager clManager;
    public SvManager svManager;
    public MainCamera mainCamera;

    // Networking
    [System.NonSerialized] public int host = -1;
    /// <summary>
    /// Built once by InitializeNetwork and passed to NetworkTransport.Init.
    /// </summary>
    GlobalConfig gConfig;
    /// <summary>
    /// Set by StartHost; Saturation reads its MaxSentMessageQueueSize, so calling Saturation before
    /// StartHost dereferences null.
    /// </summary>
    ConnectionConfig config;
    [System.NonSerialized] public byte[] buffer = new byte[8192];
    [System.NonSerialized] public NetworkReader reader;
    [System.NonSerialized] public NetworkWriter writer;
    // read-only
    [System.NonSerialized] public NetworkEventType rData;
    [System.NonSerialized] public int rConnection;
    [System.NonSerialized] public int rChannel;
    [System.NonSerialized] public int rDataSize;
    /// <summary>
    /// Also overwritten by Saturation, which passes it as the out error of the queue-size query.
    /// </summary>
    [System.NonSerialized] public byte rError;

    // Entities
    [System.NonSerialized]
    public IDCollection<ShEntity> entities = new IDCollection<ShEntity>();
    [System.NonSerialized]
    public string serverTempFile = "server.tmp";

    // Configuration

    [SerializeField] bool testVersion;

    public string versionURL;
    public string serverlistURL;
    public string newsURL;
    public string version;

    /// <summary>
    /// Awake adds each entry to entityCollection, and GetEntity later looks entities up by index; a
    /// duplicate entry makes Awake log and quit.
    /// </summary>
    public ShEntity[] entityArray;
    /// <summary>
    /// Expected to be paths ending in ".prefab"; Awake cuts that suffix off, so a shorter string
    /// makes Substring throw.
    /// </summary>
    public string[] prefabArray;

    /// <summary>
    /// Key is Animator.StringToHash of the bare file name and value is the path without extension;
    /// for example "Props/Chair.prefab" is stored as hash("Chair") -&gt; "Props/Chair", ready for
    /// Resources.Load in CloneInterior.
    /// </summary>
    Dictionary<int, string> prefabCollection = new Dictionary<int, string>();
    /// <summary>
    /// Filled from entityArray in Awake and read by GetEntity; CloneInterior uses it to find the
    /// prefab for an exit's index.
    /// </summary>
    IndexCollection<ShEntity> entityCollection = new IndexCollection<ShEntity>();

    // Places
    public Transform placesT;
    /// <summary>
    /// Index 0 is treated as the outside place: Awake collects exterior lights from it and
    /// InitializeClient keeps only it active. CloneInterior appends entries when a copy index lies
    /// past the end.
    /// </summary>
    public List<Place> places;

    // Jobs
    public JobInfo[] jobInfo;

    // Random Events
    public RandomInfo[] randomInfo;

    // Gangs
    public Gang[] gangs;

    /// <summary>
    /// Every active ShEntity in the scene at Awake; the client destroys them and sets the list to
    /// null, while the server registers them as respawnable and clears the list.
    /// </summary>
    List<ShEntity> initialEntities = new List<ShEntity>();

    // Misc
    public string applicationName;
    public string batchmodeArgument;
    public string nographicsArgument;
    public string singleplayerArgument;
    public string grassTag;
    public string fireTag;

    /// <summary>
    /// PlayerPrefs keys; when missing, Awake falls back to horizontal sensitivity 3, vertical -3
    /// and volume 0.5.
    /// </summary>
    public string usernameKey;
    public string passwordKey;
    public string hSensitivityKey;
    public string vSensitivityKey;
    public string volumeKey;

    [System.NonSerialized]
    public float hSensitivity;
    [System.NonSerialized]
    public float vSensitivity;

    // City Properties
    public Bounds bounds;

    // Gameplay
    public float collisionDamageMinimum;
    public float collisionDamageScalar;
    public float placeDistance = 20f;
    public float jailDistance = 120f;
    public float voteTime = 10f;

    /// <summary>
    /// Its Y rotation seeds the starting clock in Awake; InitializeServer destroys it.
    /// </summary>
    [SerializeField] Transform mapT;
    /// <summary>
    /// Children are the spawn points picked by GetRandomSpawn; InitializeClient destroys it and
    /// sets it to null.
    /// </summary>
    [SerializeField] Transform spawnT;
    public Transform mapIconsT;

    [System.NonSerialized]
    public ShJail jail;
    public string masterAddress;
    public string localHost;
    [System.NonSerialized]
    public int serverPort;
    [System.NonSerialized]
    public int masterPort;

    // Inventory
    public ShConsumable[] consumables;
    public GameObject[] skinPrefabs;
    public GameObject[] briefcasePrefabs;
    public ShItem[] requestableItems;
    public GameObject deathZonePrefab;
    public GameObject firePrefab;
    public ShWearable[] nullWearable;
    public ShRetainer handcuffs;
    public ShEquipable surrender;
    public ShEquipable arrested;
    public ShEquipable restrained;
    public ShWeapon hands;
    public ShItem bomb;
    public ShItem money;
    public ShItem toolkit;
    public ShItem lockpick;
    public ShItem defibrillator;
    public ShItem extinguisher;

    [System.NonSerialized]
    public bool isServer;

    [System.NonSerialized]
    public bool isClient;

    /// <summary>
    /// Pool size passed to each client effect buffer in InitializeClient.
    /// </summary>
    int effectCount = 16;
    /// <summary>
    /// Vertical spacing per offset step used by CloneInterior; offset 3 places the copy 30 units
    /// below the original with the default of 10.
    /// </summary>
    public float interiorOffset = 10f;

    [SerializeField] float waterLevel;
    [SerializeField] GameObject debrisPrefab;
    [System.NonSerialized] public ParticleBuffer debrisBuffer;
    [SerializeField] GameObject sparksPrefab;
    [System.NonSerialized] public ParticleBuffer sparksBuffer;
    [SerializeField] GameObject bloodPrefab;
    [System.NonSerialized] public SplatBuffer bloodBuffer;
    [SerializeField] GameObject trailPrefab;
    [System.NonSerialized] public TrailBuffer trailBuffer;

    public Mission[] missions;
    public RequestItem[] requestItems;
    public PhoneCall[] phoneCalls;
    public Vote[] votes;
    /// <summary>
    /// Transforms of the places that exist in the scene at Awake, as opposed to clones
    /// CloneInterior creates later.
    /// </summary>
    public HashSet<Transform> fixedPlaces = new HashSet<Transform>();

    public int apartmentLimit = 0;

    /// <summary>
    /// Perlin value from 0 to 1, updated only in the client branch of FixedUpdate; it scales fog,
    /// rain, cloud size and wave height. On the server it stays 0.
    /// </summary>
    float cloudFraction;

    /// <summary>
    /// Each entry's first argument equals its array position 0 through 14, so GetCrime(n) returns
    /// the type built with n; a byte above 14 throws.
    /// </summary>
    CrimeType[] crimeTypes = {new CrimeType(0, "Null", 0, 0),
    new CrimeType(1, "Obstruction", 0, 20),
    new CrimeType(2, "Intoxication", 60, 30), 
    new CrimeType(3, "Intimidation", 10, 35), 
    new CrimeType(4, "DUI", 60, 40), 
    new CrimeType(5, "Illegal Contraband", 120, 60), 
    new CrimeType(6, "Grand Theft Auto", 0, 100), 
    new CrimeType(7, "Robbery", 5, 120), 
    new CrimeType(8, "Assault", 10, 140), 
    new CrimeType(9, "Prison Break", 0, 160),
    new CrimeType(10, "Armed Assault", 10, 180),
    new CrimeType(11, "Demolition", 240, 200),
    new CrimeType(12, "Grand Larceny", 240, 220),
    new CrimeType(13, "Murder", 0, 240),
    new CrimeType(14, "Driving without a License", 30, 15)};

    public DamageType[] damageTypes;

    // Character Controller
    [SerializeField] float capsuleHeight;
    /// <summary>
    /// Stance 0 uses this head position; Awake derives stances 1 and 2 by lowering it 1.305 and
    /// 2.05 units.
    /// </summary>
    [SerializeField] Vector3 headLocalPosition; // slot 0
    /// <summary>
    /// Filled by Awake with six entries whose first argument equals their index.
    /// </summary>
    [System.NonSerialized]
    public StanceType[] stances;

    // Input
    [System.NonSerialized]
    public KeyInput[] keyInput = {new KeyInput(Key.Fire, "Fire", true, false),
    new KeyInput(Key.Zoom, "Zoom", true, true),
    new KeyInput(Key.Use, "Use/Submit", false, true),
    new KeyInput(Key.Forward, "Forward", true, true),
    new KeyInput(Key.Backward, "Backward", true, true),
    new KeyInput(Key.YawLeft, "Yaw Left", true, true),
    new KeyInput(Key.YawRight, "Yaw Right", true, true),
    new KeyInput(Key.Left, "Left", true, true),
    new KeyInput(Key.Right, "Right", true, true),
    new KeyInput(Key.Jump, "Jump", false, true),
    new KeyInput(Key.Slow, "Slow / Low Throttle", true, true),
    new KeyInput(Key.Fast, "Fast / High Throttle", true, true),
    new KeyInput(Key.Crouch, "Crouch", true, true),
    new KeyInput(Key.Item1, "Item 1", false, true),
    new KeyInput(Key.Item2, "Item 2", false, true),
    new KeyInput(Key.Item3, "Item 3", false, true),
    new KeyInput(Key.Item4, "Item 4", false, true),
    new KeyInput(Key.Hands, "Hands", false, true),
    new KeyInput(Key.Surrender, "Surrender", false, true),
    new KeyInput(Key.Reload, "Reload", false, true),
    new KeyInput(Key.VoiceChat, "Voice Chat", true, true),
    new KeyInput(Key.GlobalChat, "Chat (All)", false, true),
    new KeyInput(Key.LocalChat, "Chat (Over Head)", false, true),
    new KeyInput(Key.MissonMenu, "Mission/Votekick Menu", false, true),
    new KeyInput(Key.CycleCamera, "Cycle Camera", false, true),
    new KeyInput(Key.Map, "Map", false, true),
    new KeyInput(Key.CameraUp, "Camera Up", true, true),
    new KeyInput(Key.CameraDown, "Camera Down", true, true),
    new KeyInput(Key.CameraLeft, "Camera Left", true, true),
    new KeyInput(Key.CameraRight, "Camera Right", true, true),
    new KeyInput(Key.CameraIn, "Camera In", true, true),
    new KeyInput(Key.CameraOut, "Camera Out", true, true),
    new KeyInput(Key.CameraZoomIn, "Camera Zoom In", true, true),
    new KeyInput(Key.CameraZoomOut, "Camera Zoom Out", true, true),
    new KeyInput(Key.Screenshot, "Screenshot (in _Data folder)", false, true)};
    /// <summary>
    /// Fallback bindings Awake applies through SetDefault to any key without a saved preference.
    /// </summary>
    [System.NonSerialized]
    public Dictionary<Key, KeyCode> defaultMap = new Dictionary<Key, KeyCode>()
    {{Key.Fire, KeyCode.Mouse0}, {Key.Zoom, KeyCode.Mouse1}, {Key.Use, KeyCode.Mouse2},
    {Key.Forward, KeyCode.W}, {Key.Backward, KeyCode.S}, {Key.YawLeft, KeyCode.Q}, {Key.YawRight, KeyCode.E}, 
    {Key.Left, KeyCode.A}, {Key.Right, KeyCode.D}, {Key.Jump, KeyCode.Space},
    {Key.Slow, KeyCode.LeftControl}, {Key.Fast, KeyCode.LeftShift}, {Key.Crouch, KeyCode.LeftAlt},
    {Key.Item1, KeyCode.Alpha1}, {Key.Item2, KeyCode.Alpha2}, {Key.Item3, KeyCode.Alpha3}, {Key.Item4, KeyCode.Alpha4},
    {Key.Hands, KeyCode.Alpha5}, {Key.Surrender, KeyCode.Alpha6}, {Key.Reload, KeyCode.R},
    {Key.VoiceChat, KeyCode.V}, {Key.GlobalChat, KeyCode.T}, {Key.LocalChat, KeyCode.Y}, {Key.MissonMenu, KeyCode.Tab}, {Key.CycleCamera, KeyCode.C},
    {Key.Map, KeyCode.M}, {Key.CameraUp, KeyCode.UpArrow}, {Key.CameraDown, KeyCode.DownArrow}, {Key.CameraLeft, KeyCode.LeftArrow},
    {Key.CameraRight, KeyCode.RightArrow}, {Key.CameraIn, KeyCode.PageUp}, {Key.CameraOut, KeyCode.PageDown}, {Key.CameraZoomIn, KeyCode.KeypadPlus},
    {Key.CameraZoomOut, KeyCode.KeypadMinus}, {Key.Screenshot, KeyCode.Home} };

    // Display
    [System.NonSerialized]
    public Vector2[] randomVector = new Vector2[256];

    // SKY BEG //

    [SerializeField]
    Mesh waterTile;
    /// <summary>
    /// Speed at which the clock moves the Perlin sample in WaterLevel.
    /// </summary>
    [SerializeField]
    float timeScale;
    /// <summary>
    /// Wave amplitude at full cloud cover; WaterLevel multiplies it by cloudFraction.
    /// </summary>
    [SerializeField]
    float waveScale;
    /// <summary>
    /// Copy of the water tile's vertices taken in Awake; FixedUpdate rewrites each Y and assigns
    /// the array back, since Mesh.vertices hands out a copy.
    /// </summary>
    Vector3[] vertices;
    [SerializeField]
    Vector3 cloudOffset;
    [SerializeField]
    Transform skyT;
    public Transform worldT;
    [SerializeField]
    Transform cloudsT;
    [SerializeField]
    Transform oceanT;
    [SerializeField]
    Material cloudsMaterial;
    [SerializeField]
    ParticleSystem starParticles;
    [SerializeField]
    Light mainLight;
    [SerializeField]
    AudioSource rainAudio;
    [SerializeField]
    ParticleSystem rainParticles;
    /// <summary>
    /// Flares gathered from every Intersection in Awake; UpdateLights reads element 0, so the
    /// client scene needs at least one intersection.
    /// </summary>
    List<Light> lonIntersections = new List<Light>();
    List<Light> latIntersections = new List<Light>();
    /// <summary>
    /// Lights under script-free children of the outside place, switched on at night and off by day
    /// in SetLights.
    /// </summary>
    List<Light> exteriorLights = new List<Light>();

    [System.NonSerialized]
    public List<ShFurniture> furnitureItems = new List<ShFurniture>();

    // time setup
    float range;
    /// <summary>
    /// Twice the fog end distance; SetInRange wraps cloud and ocean tiles into a square of this
    /// side around the camera.
    /// </summary>
    float span;
    /// <summary>
    /// Length of one full day in clock units; because time grows by the fixed step, a day lasts
    /// 1440 seconds, 24 minutes, at timescale 1.
    /// </summary>
    float day = 1440;
    /// <summary>
    /// Shared game clock, advanced in FixedUpdate and reset by ClUpdateTime; day phase, waves and
    /// traffic light phases all derive from it.
    /// </summary>
    [System.NonSerialized]
    public float time;
    /// <summary>
    /// Both indexed by the value GetIntersectionColor returns; the offset is the flare's local Y
    /// for that color.
    /// </summary>
    [SerializeField]
    float[] offsetsRYG;
    [SerializeField]
    Color[] colorsRYG;
    /// <summary>
    /// Seconds per traffic light cycle; GetIntersectionColor splits it at cycleTime / 2, which is 7
    /// in integer division.
    /// </summary>
    int cycleTime = 15;
    [System.NonSerialized]
    public bool dayTime;
    /// <summary>
    /// Captured from skyT in Awake, so the sky rotation is recomputed from a fixed start each step
    /// instead of accumulating.
    /// </summary>
    Vector3 rotateAround;
    Quaternion reference;

    [SerializeField]
    Material skyMat;

    // SKY END //

    [System.NonSerialized]
    public float visibleRange;

    // COMPONENTS END //

    public static byte[] NetworkOrder(byte[] bytes)
    {
        // Reverses the array in place on little-endian machines, so the caller's array itself
        // becomes big-endian and is also returned; on big-endian machines it is returned
        // unchanged.
        if (System.BitConverter.IsLittleEndian)
            System.Array.Reverse(bytes);
        return bytes;
    }

    /// <summary>
    /// Returns null when entities has no entry for the ID.
    /// </summary>
    public ShEntity FindByID(int ID)
    {
        return entities.Contains(ID) ? entities[ID] : null;
    }

    /// <summary>
    /// Also returns null when the entity exists but is not of type T.
    /// </summary>
    public T FindByID<T>(int ID) where T : ShEntity
    {
        return FindByID(ID) as T;
    }

    /// <summary>
    /// Global transport setup; it must run once before StartHost adds any host.
    /// </summary>
    public void InitializeNetwork()
    {
        // config
        gConfig = new GlobalConfig();
        gConfig.MaxHosts = 4; // unused
        // Matches the PacketSize that StartHost sets on each connection config.
        gConfig.MaxPacketSize = 1452;
        gConfig.MaxTimerTimeout = 4000;
        gConfig.MinTimerTimeout = 1;
        gConfig.ReactorMaximumReceivedMessages = 4096;
        gConfig.ReactorMaximumSentMessages = 4096;
        gConfig.ReactorModel = ReactorModel.SelectReactor;
        gConfig.ThreadAwakeTimeout = 1;
        gConfig.ThreadPoolSize = 4;

        NetworkTransport.Init(gConfig);
    }

    /// <summary>
    /// Opens a host for up to connectionCount connections and returns its ID; failure is only
    /// logged, so callers must check for a negative result. A port of zero or less lets the
    /// transport pick one.
    /// </summary>
    public int StartHost(int connectionCount, int port)
    {
        // connections
        config = new ConnectionConfig();

        config.AckDelay = 33;
        config.AcksType = ConnectionAcksType.Acks128;
        config.AllCostTimeout = 20;
        config.BandwidthPeakFactor = 2.0f;
        config.ConnectTimeout = 2000;
        config.DisconnectTimeout = 2000;
        config.FragmentSize = 1024;
        config.InitialBandwidth = 0;
        config.MaxCombinedReliableMessageCount = 10;
        config.MaxCombinedReliableMessageSize = 100;
        config.MaxConnectionAttempt = 3;
        config.MaxSentMessageQueueSize = 2048;
        config.MinUpdateTimeout = 10;
        config.NetworkDropThreshold = 30;
        config.OverflowDropThreshold = 30;
        config.PacketSize = 1452;
        config.PingTimeout = 500; // > 500ms pings likely don't work
        config.ReducedPingTimeout = 100;
        config.ResendTimeout = 500; // > 500ms pings spam resends (why is packet loss so high?)
        config.SendDelay = 10;
        config.UdpSocketReceiveBufferMaxSize = 0; // not used for WebGL
        config.UsePlatformSpecificProtocols = false;
        config.WebSocketReceiveBufferMaxSize = 0; // not used for WebGL

        // channels
        Channel.Reliable = config.AddChannel(QosType.ReliableFragmented); // allow for larger chat texts and chunksize
        // AddChannel returns IDs in call order, so the static Channel fields depend on these four
        // calls staying in this sequence.
        Channel.Unsequenced = config.AddChannel(QosType.AllCostDelivery);
        Channel.Unreliable = config.AddChannel(QosType.Unreliable);
        Channel.Fragmented = config.AddChannel(QosType.ReliableFragmentedSequenced);

        // Validate runs before the topology copies the config, so a bad setting is reported here.
        ConnectionConfig.Validate(config);

        // topology
        HostTopology topo = new HostTopology(config, connectionCount);

        // Message pools sized to match the 4096 reactor limits set in InitializeNetwork.
        topo.MessagePoolSizeGrowthFactor = 0.75f;
        topo.ReceivedMessagePoolSize = 4096;
        topo.SentMessagePoolSize = 4096;

        int newHost;

        // open
        if (port > 0) newHost = NetworkTransport.AddHost(topo, port);
        else newHost = NetworkTransport.AddHost(topo); // random port

        // A negative ID means AddHost failed; it is still returned to the caller.
        if (newHost < 0)
        {
            Debug.Log("Exception: Invalid Host ID: " + newHost);
        }

        return newHost;
    }

    /// <summary>
    /// Fraction of the outgoing queue in use: with 512 queued messages and the queue limit of 2048
    /// the result is 0.25.
    /// </summary>
    public float Saturation()
    {
        return NetworkTransport.GetOutgoingMessageQueueSize(host, out rError) / (float)config.MaxSentMessageQueueSize;
    }

    /// <summary>
    /// Writes a boxed value through writer by its exact runtime type; a type not listed, such as a
    /// boxed short or long, writes nothing. writer must be set before the call.
    /// </summary>
    public void WriteObject(object o)
    {
        if (o is int)
            writer.Write((int)o);
        else if (o is byte)
            writer.Write((byte)o);
        else if (o is sbyte)
            writer.Write((sbyte)o);
        else if (o is Vector3)
            writer.Write((Vector3)o);
        else if (o is Quaternion)
            writer.Write((Quaternion)o);
        else if (o is bool)
            writer.Write((bool)o);
        else if (o is float)
            writer.Write((float)o);
        else if (o is string)
            writer.Write((string)o);
        else if (o is byte[])
            writer.WriteBytesFull((byte[])o);
        else if (o is SizedArray)
        {
            var sized = (SizedArray)o;
            // Only the first size bytes of the array are written, together with that length.
            writer.WriteBytesAndSize(sized.array, sized.size);
        }
    }

    /// <summary>
    /// Pairs with NetworkTransport.Init in InitializeNetwork.
    /// </summary>
    void OnApplicationQuit()
    {
        NetworkTransport.Shutdown();
    }

    /// <summary>
    /// Looks up entityCollection, which Awake fills from entityArray.
    /// </summary>
    public ShEntity GetEntity(int index)
    {
        return entityCollection[index];
    }

    /// <summary>
    /// Returns null when the entity at index is not of type T.
    /// </summary>
    public T GetEntity<T>(int index) where T : ShEntity
    {
        return GetEntity(index) as T;
    }

    /// <summary>
    /// Counts direct children carrying an ShEntity that is neither an exit nor a player; children
    /// without ShEntity are ignored. For example, one exit, two players and three furniture pieces
    /// give 3.
    /// </summary>
    public int ApartmentCount(Transform placeT)
    {
        // get number of apartments in place
        int count = 0;
        foreach (Transform childT in placeT)
        {
            ShEntity child;
            // The assignment inside the condition relies on Unity's conversion of a missing
            // component to false.
            if (child = childT.GetComponent<ShEntity>())
            {
                // not an exit or player
                if (!(child is ShExit || child is ShPlayer))
                    count++;
            }
        }

        return count;
    }

    // client entry points

    public void ClUpdateTime(float timescale, float t, int timestamp)
    {
        SetTimescale(timescale);

        byte error;
        // Adds the one-way delay of the time message so the client's clock lines up with the
        // server; connection 1 is the client's one connection, to the server.
        var latencySeconds = NetworkTransport.GetRemoteDelayTimeMS(host, 1, timestamp, out error) * 0.001f;
        // For example, a server time of 600 and an 80 ms delay set the clock to 600.08;
        // FixedUpdate keeps advancing it from there.
        time = t + latencySeconds;
    }

    /// <summary>
    /// Day turns exterior lights off, the main light on and stops the stars; night does the
    /// reverse.
    /// </summary>
    void SetLights()
    {
        if (dayTime)
        {
            foreach (var light in exteriorLights)
                light.enabled = false;

            mainLight.enabled = true;

            starParticles.Stop();
        }
        else
        {
            foreach (var light in exteriorLights)
                light.enabled = true;

            mainLight.enabled = false;

            starParticles.Play();
        }
    }

    /// <summary>
    /// Wraps the child's horizontal offset from origin into the range 0 to span and sets Y to 0.
    /// </summary>
    void SetInRange(Transform child, Vector3 origin)
    {
        var d = new Vector3(child.localPosition.x - origin.x, 0, child.localPosition.z - origin.z);
        // The double modulo keeps negative offsets positive, because C# % keeps the sign: with
        // span 200 and an offset of -30, (-30 % 200 + 200) % 200 gives 170.
        child.localPosition = new Vector3(origin.x + (d.x % span + span) % span, 0, origin.z + (d.z % span + span) % span);
    }

    /// <summary>
    /// Inside FixedUpdate, Time.deltaTime returns the fixed step, so the clock advances by
    /// fixedDeltaTime each step on both client and server.
    /// </summary>
    void FixedUpdate() // fixed for time sync
    {
        time += Time.deltaTime;

        // Every visual update is skipped on the server, so the lights and transforms that
        // InitializeServer destroys or nulls are never touched here.
        if (isServer == false)
        {
            // time
            float normalizedTime = (time % day) / day;

            // weather modifiers
            cloudFraction = Mathf.PerlinNoise(0, time * 0.01f); // 0-1

            // No clouds put the fog start at the end distance, so there is no fog; full cover
            // starts it at 10% of the end distance.
            RenderSettings.fogStartDistance = (1 - (cloudFraction * 0.9f)) * RenderSettings.fogEndDistance;

            // Rain is silent below a cloud fraction of 0.6 and full at 0.8; at 0.7 the volume is
            // 0.05 and emission is 50 per second.
            var volumeFraction = Mathf.InverseLerp(0.6f, 0.8f, cloudFraction);
            rainAudio.volume = Mathf.Lerp(0f, 0.1f, volumeFraction);
            var emission = rainParticles.emission;
            emission.rateOverTime = Mathf.Lerp(0f, 100f, volumeFraction);

            // The world layer follows the camera so tiles only need wrapping, not spawning.
            worldT.position = mainCamera.worldCameraT.position;

            // Origin of the wrap square: the camera position minus range on X and Z, so tiles land
            // within range of the camera on each axis.
            Vector3 translate = new Vector3(mainCamera.worldCameraT.position.x - range, 0, mainCamera.worldCameraT.position.z - range);

            // cloud layer
            var cloudSize = 0.5f + cloudFraction * 3;
            // Cloud scale grows from 0.5 with no cover to 3.5 with full cover.
            foreach (Transform cloudT in cloudsT)
            {
                cloudT.localScale = new Vector3(cloudSize, 1, cloudSize);
                cloudT.Translate(cloudOffset * Time.deltaTime);
                SetInRange(cloudT, translate);
            }

            // ocean layer
            foreach (Transform oceanTileT in oceanT)
            {
                SetInRange(oceanTileT, translate);
            }

            // sky
            skyT.localRotation = Quaternion.AngleAxis(normalizedTime * 360f, rotateAround) * reference;

            // Daytime is a normalized time from 0.25 up to but not including 0.75; the toggle
            // fires only on a change, so SetLights runs once per transition.
            if ((normalizedTime < 0.75f && normalizedTime >= 0.25f) != dayTime)
            {
                dayTime = !dayTime;
                SetLights();
            }

            // Peaks at 1 at midday (0.5) and falls to 0.25 at 0.25 and 0.75.
            mainLight.intensity = 1f - (Mathf.Abs(0.5f - normalizedTime) * 3f);

            // The sky texture's lower half holds sky colors and its upper half cloud colors; X
            // follows the time of day and Y the cloud fraction. With width 256, noon samples
            // column 128.
            int texX = (int)(normalizedTime * skyMat.mainTexture.width);
            int texY = (int)(cloudFraction * (skyMat.mainTexture.height / 2)); // cloud is rarely lower

            var skyColor = ((Texture2D)skyMat.mainTexture).GetPixel(texX, texY);

            mainCamera.worldCamera.backgroundColor = skyColor;
            RenderSettings.fogColor = skyColor;

            // Same column, sampled half a texture higher for the cloud emission; the texture must
            // be a readable Texture2D for GetPixel.
            cloudsMaterial.SetColor("_EmissionColor", ((Texture2D)skyMat.mainTexture).GetPixel(texX, texY + skyMat.mainTexture.height / 2));

            // water
            for (int i = 0; i < vertices.Length; i++)
            {
                // normalize water gradient to tile
                float x = Mathf.Abs(vertices[i].x);
                float z = Mathf.Abs(vertices[i].z);
                // Absolute X and Z mirror the wave pattern about the tile's center.
                vertices[i].y = WaterLevel(x, z);
            }

            waterTile.vertices = vertices;

            // lights
            UpdateLights();
        }
    }

    /// <summary>
    /// Height is waterLevel plus Perlin noise from 0 to 1, scaled by cloudFraction times waveScale;
    /// on the server cloudFraction stays 0, so it returns waterLevel.
    /// </summary>
    public float WaterLevel(float x, float z)
    {
        return (cloudFraction * waveScale) * Mathf.PerlinNoise((time + x) * timeScale, (time + z) * timeScale) + waterLevel;
    }

    /// <summary>
    /// Returns the LightColor index for one direction from whole seconds mod 15, which gives 0 to
    /// 14.
    /// </summary>
    public int GetIntersectionColor(Direction direction)
    {
        // The cast to int drops fractions, so the color changes only on whole seconds of the
        // clock.
        float lightTime = (int)time % cycleTime; // 1 cycle is 15 seconds

        if (direction == Direction.Longitude)
        {
            // Longitude is green for 0 to 5, yellow at 6 and red from 7 to 14.
            if (lightTime == (cycleTime / 2) - 1)
                return LightColor.Yellow;
            else if (lightTime < cycleTime / 2)
                return LightColor.Green;
            else
                return LightColor.Red;
        }
        else
        {
            // Latitude is red for 0 to 6, green for 7 to 13 and yellow at 14, so the two
            // directions are never both non-red.
            if (lightTime == cycleTime - 1)
                return LightColor.Yellow;
            else if (lightTime >= cycleTime / 2)
                return LightColor.Green;
            else
                return LightColor.Red;
        }
    }

    /// <summary>
    /// Compares only the first flare of each list against the target color and rewrites the whole
    /// list on a change, assuming every flare in a list shares one color.
    /// </summary>
    public void UpdateLights()
    {
        int colorIndex = GetIntersectionColor(Direction.Longitude);

        Color color = colorsRYG[colorIndex];
        if (lonIntersections[0].color != color)
        {
            foreach (var flare in lonIntersections)
                ChangeColor(flare, color, offsetsRYG[colorIndex]);
        }

        colorIndex = GetIntersectionColor(Direction.Latitude);

        color = colorsRYG[colorIndex];
        if (latIntersections[0].color != color)
        {
            foreach (var flare in latIntersections)
                ChangeColor(flare, color, offsetsRYG[colorIndex]);
        }
    }

    void ChangeColor(Light flare, Color newColor, float offset)
    {
        flare.color = newColor;
        var t = flare.transform;
        // Moves the flare to the color's offset on local Y, resets X and keeps Z.
        t.localPosition = new Vector3(0, offset, t.localPosition.z); // lens just w/z axis
    }

    // external entry points

    public CrimeType GetCrime(byte index)
    {
        // Array index; any byte above 14 throws.
        return crimeTypes[index];
    }

    /// <summary>
    /// The key lookups index keyInput by (int)Key, so each entry must sit at its key's enum value.
    /// </summary>
    public KeyCode GetKeyCode(Key index)
    {
        return keyInput[(int)index].key;
    }

    public string GetKeyString(Key index)
    {
        return keyInput[(int)index].functionName;
    }

    /// <summary>
    /// With repeat the result stays true while the key is held; without it, only on the frame it
    /// goes down.
    /// </summary>
    public bool GetKeyDown(Key index, bool repeat)
    {
        var input = keyInput[(int)index];

        if (repeat)
            return Input.GetKey(input.key);
        else
            return Input.GetKeyDown(input.key);
    }

    /// <summary>
    /// Uses the repeat flag stored on the key's entry.
    /// </summary>
    public bool GetKeyDown(Key index)
    {
        return GetKeyDown(index, keyInput[(int)index].repeat);
    }

    /// <summary>
    /// Random.Range's upper bound is exclusive for ints, so any child can be picked; after
    /// InitializeClient, spawnT is null.
    /// </summary>
    public Transform GetRandomSpawn()
    {
        return spawnT.GetChild(UnityEngine.Random.Range(0, spawnT.childCount));
    }

    public GameObject GetRandomBriefcase()
    {
        return briefcasePrefabs[UnityEngine.Random.Range(0, briefcasePrefabs.Length)];
    }

    public void SetTimescale(float timescale)
    {
        Time.timeScale = timescale;
        // fixedDeltaTime is in scaled seconds, so dividing by timescale keeps 25 fixed steps per
        // real second: at timescale 2 the step is 0.08.
        Time.fixedDeltaTime = timescale / 25;
    }

    /// <summary>
    /// Runs before either Initialize call; that initialization reads initialEntities, places and
    /// the lookup tables built here.
    /// </summary>
    void Awake()
    {
        string suffix = "test";
        if (testVersion)
        {
            version += suffix;
            versionURL += suffix;
            serverlistURL += suffix;
            newsURL += suffix;

            // The test flag also raises start money and moves both ports to the 5555/5556 pair.
            svManager.startMoney = 100000;
            serverPort = 5555;
            masterPort = 5556;
        }
        else
        {
            svManager.startMoney = 1000;
            serverPort = 5557;
            masterPort = 5558;
        }

        foreach (var entity in entityArray)
        {
            // On a duplicate, Awake logs, requests quit and stops adding entries; in the editor
            // Application.Quit does nothing, so the rest stays missing.
            if (entityCollection.Contains(entity))
            {
                Debug.Log("Exception: Duplicate Entity in collection: " + entity.name);
                Application.Quit();
                break;
            }

            entityCollection.Add(entity);

            ShFurniture furniture = entity as ShFurniture;
            if (furniture)
                furnitureItems.Add(furniture);
        }

        // Example: "Assets/Props/Chair.prefab" splits on either slash to "Chair.prefab", is
        // trimmed to "Chair", then hashed.
        int prefabCutSize = ".prefab".Length;
        foreach (var prefab in prefabArray)
        {
            string[] prefabSplit = prefab.Split('\\', '/');
            string prefabName = prefabSplit[prefabSplit.Length - 1];
            prefabName = prefabName.Substring(0, prefabName.Length - prefabCutSize);
            var prefabIndex = Animator.StringToHash(prefabName);

            if (prefabCollection.ContainsKey(prefabIndex))
            {
                Debug.Log("Exception: Duplicate Prefab in collection: " + prefab);
                Application.Quit();
                break;
            }
                
            // Two names with the same hash count as a duplicate in the check above.
            prefabCollection[prefabIndex] = prefab.Substring(0, prefab.Length - prefabCutSize); // remove extension
        }

        // smooth fps
        Application.targetFrameRate = 60; // NOTE: while this is smooth, mouse senstivity might look off to the player at times

        SetTimescale(1);

        // movement settings
        stances = new StanceType[6] {
            new StanceType(0, capsuleHeight, headLocalPosition, 1, true, true, false),
            new StanceType(1, 3, headLocalPosition + new Vector3(0, -1.305f, 0), 0.6f, true, true, false),
            new StanceType(2, 2.2f, headLocalPosition + new Vector3(0, -2.05f, 0), 1, false, true, false),
            new StanceType(3, 2f, Vector3.zero, 0, false, false, true),
            new StanceType(4, 2f, Vector3.zero, 0, false, false, false),
            new StanceType(5, 2f, Vector3.zero, 0, false, false, true),
        };

        // display
        Random.InitState(123); // generate a constant vector for rain (this must match in all scenes!)
        // The fixed seed gives the same 256 vectors on every run.
        for (int i = 0; i < randomVector.Length; i++)
        {
            randomVector[i] = new Vector2(Random.value, Random.value);
        }

        // Reseeding from the clock keeps later Random calls from repeating the fixed sequence.
        Random.InitState((int)System.DateTime.Now.Ticks); // turn off constant rain

        // missions
        missions = new Mission[1] {
            new BattleRoyale(this, 0, "Battle Royale")
        };

        // requestable items
        requestItems = new RequestItem[requestableItems.Length];
        // One RequestItem per requestable item, built with the same index.
        for (int i = 0; i < requestableItems.Length; i++)
        {
            requestItems[i] = new RequestItem(this, i);
        }

        // phone calls
        phoneCalls = new PhoneCall[5] {
            new PhoneCall(this, 0, JobIndex.Police),
            new PhoneCall(this, 1, JobIndex.Paramedic),
            new PhoneCall(this, 2, JobIndex.Firefighter),
            new PhoneCall(this, 3, JobIndex.TaxiDriver),
            new PhoneCall(this, 4, JobIndex.DeliveryDriver)
        };

        // votes
        votes = new Vote[2] {
            new VoteMission(this, 0, clManager.voteMissionPrefab),
            new VoteKick(this, 1, clManager.voteKickPrefab)
        };

        // prepare initial objects
        foreach (var entity in FindObjectsOfType<ShEntity>())
        {
            // FindObjectsOfType returns only active objects, so inactive entities are left out.
            initialEntities.Add(entity);
        }

        if (PlayerPrefs.HasKey(hSensitivityKey))
            hSensitivity = PlayerPrefs.GetFloat(hSensitivityKey);
        else
            hSensitivity = 3;

        if (PlayerPrefs.HasKey(vSensitivityKey))
            vSensitivity = PlayerPrefs.GetFloat(vSensitivityKey);
        else
            vSensitivity = -3;

        if (PlayerPrefs.HasKey(volumeKey))
            AudioListener.volume = PlayerPrefs.GetFloat(volumeKey);
        else
            AudioListener.volume = 0.5f;

        // display quality
        mainCamera.ResetGraphics();

        // controls
        foreach(var input in keyInput)
        {
            KeyCode code;
            // A saved preference wins; otherwise the key takes its entry from defaultMap.
            if (input.GetPrefKey(out code))
                input.SetKey(code);
            else
                input.SetDefault(defaultMap);
        }

        // lights
        foreach (Transform childT in places[0].transform) // outside
        {
            // Only children with no script of their own count, so lights belonging to scripted
            // objects stay out of the day/night switch.
            if (childT.GetComponent<MonoBehaviour>() == false) //no scripts
            {
                foreach (var light in childT.GetComponentsInChildren<Light>())
                {
                    exteriorLights.Add(light);
                }
            }
        }

        // apartments
        foreach (Place place in places)
        {
            fixedPlaces.Add(place.transform); // save non-random scene bindings
        }

        Intersection[] intersections = FindObjectsOfType<Intersection>();
        foreach (var intersection in intersections)
        {
            lonIntersections.AddRange(intersection.lonFlares);
            latIntersections.AddRange(intersection.latFlares);
        }

        // cull outside of view
        visibleRange = svManager.sectorSize * (svManager.sectorRange * 1.5f);

        // Captured before any rotation, and FixedUpdate multiplies by reference each step, so the
        // sky angle depends only on the clock.
        reference = skyT.localRotation;
        rotateAround = skyT.up;
        range = RenderSettings.fogEndDistance;
        span = range * 2;
        // Starts at half a day plus the map's yaw: yaw 0 to 360 gives 720 to 1080, a normalized
        // 0.5 to 0.75, always daytime, which matches dayTime = true.
        time = (day * 0.5f) + mapT.rotation.eulerAngles.y;
        dayTime = true;
        SetLights();

        vertices = waterTile.vertices;
    }

    /// <summary>
    /// Enables the client visuals, destroys server-only objects and the scene's initial entities,
    /// and builds effect pools.
    /// </summary>
    public void InitializeClient()
    {
        // ONLY called on clients
        isClient = true;

        mainCamera.StartClient();

        // Mono Opus encoder and decoder at the client's transmit frequency.
        clManager.encoder = new Codecs.OpusEncoder(clManager.transmitFrequency, 1, Opus.Application.Voip);
        clManager.decoder = new Codecs.OpusDecoder(clManager.transmitFrequency, 1);

        foreach (Transform childT in mapIconsT)
        {
            clManager.AddIcon(childT.GetComponent<SpriteRenderer>().sprite, childT.name);
        }

        // Destroyed here, so any later client code must not touch svManager.
        Destroy(svManager);
        svManager = null;

        // Hides every place, then reactivates only the outside one at index 0.
        foreach(var place in places)
        {
            place.transform.gameObject.SetActive(false);
        }

        places[0].transform.gameObject.SetActive(true);

        foreach (var entity in initialEntities)
            Destroy(entity.gameObject);

        initialEntities = null;

        Destroy(spawnT.gameObject);
        spawnT = null;

        foreach(var place in places)
        {
            if (place.playerWaypoints)
            {
                Destroy(place.playerWaypoints.gameObject);
                place.playerWaypoints = null;
            }
            if (place.vehicleWaypoints)
            {
                Destroy(place.vehicleWaypoints.gameObject);
                place.vehicleWaypoints = null;
            }
        }

        // Each effect gets its own component pool of effectCount entries added to this GameObject.
        debrisBuffer = gameObject.AddComponent<ParticleBuffer>();
        debrisBuffer.Initialize(debrisPrefab, effectCount);
        sparksBuffer = gameObject.AddComponent<ParticleBuffer>();
        sparksBuffer.Initialize(sparksPrefab, effectCount);
        bloodBuffer = gameObject.AddComponent<SplatBuffer>();
        bloodBuffer.Initialize(bloodPrefab, effectCount);
        trailBuffer = gameObject.AddComponent<TrailBuffer>();
        trailBuffer.Initialize(trailPrefab, effectCount);
    }

    /// <summary>
    /// Drops rendering, client UI and visuals, registers the scene's initial entities with
    /// svManager, and only then starts the server network.
    /// </summary>
    public void InitializeServer()
    {
        // ONLY called on server
        isServer = true;

        // Lower frame cap than the 60 set in Awake.
        Application.targetFrameRate = 30;

        clManager.DestroyCurrentMenu();

        // Destroys every other component on this GameObject except ShManager, SvManager and its
        // RectTransform.
        foreach (var child in GetComponents<Component>())
            if (!(child is ShManager || child is SvManager || child is RectTransform))
                Destroy(child);

        Destroy(clManager.gameMessageBox.gameObject);
        Destroy(clManager.inventoryMessageBox.gameObject);
        Destroy(clManager.legendT.gameObject);
        Destroy(clManager);
        clManager = null;

        Destroy(mapT.gameObject);
        mapT = null;

        Destroy(mapIconsT.gameObject);
        mapIconsT = null;

        Destroy(worldT.gameObject);
        worldT = null;

        Destroy(cloudsT.gameObject);
        cloudsT = null;

        Destroy(oceanT.gameObject);
        oceanT = null;

        mainCamera.DestroyCameraLocations();
        Destroy(mainCamera.gameObject);
        mainCamera = null;

        // Scene entities are marked respawnable before registration.
        foreach (var entity in initialEntities)
        {
            entity.svEntity.respawnable = true;
            svManager.AddExistingEntity(entity);
        }

        // Cleared rather than nulled as on the client.
        initialEntities.Clear();

        // destroy visual stuff not seen in batch mode
        foreach (Light light in FindObjectsOfType<Light>())
            Destroy(light);

        // FindObjectsOfType only sees active objects, so inactive places keep their lights, flares
        // and renderers.
        foreach (LensFlare flare in FindObjectsOfType<LensFlare>())
            Destroy(flare);

        foreach (MeshRenderer renderer in FindObjectsOfType<MeshRenderer>())
            Destroy(renderer);

        // Started last, after the scene is stripped and the initial entities are registered.
        svManager.StartServerNetwork();
    }

    /// <summary>
    /// Builds or reuses the place at copyIndex and fills it with a copy of place originalIndex,
    /// shifted down by offset * interiorOffset.
    /// </summary>
    public Place CloneInterior(byte copyIndex, byte originalIndex, byte offset)
    {
        // a clone of apartment index is being created at the new index
        while (places.Count <= copyIndex)
        {
            // New places get an empty GameObject under placesT; list order and child order of
            // placesT must stay aligned, since the clone's transform comes from
            // GetChild(copyIndex).
            GameObject placeObject = new GameObject("ApartmentClone");
            placeObject.transform.SetParent(placesT);
            placeObject.isStatic = true;
            places.Add(new Place());
        }

        // Only the place at copyIndex gets its transform assigned; filler places added in the same
        // call keep a new Place with no transform.
        var cloneT = placesT.GetChild(copyIndex);
        Place clone = places[copyIndex];
        clone.transform = cloneT;

        // Clones start hidden on clients.
        if (isClient)
        {
            cloneT.gameObject.SetActive(false);
        }

        // interior to be copied at the correct offset
        Vector3 interiorOffsetV = new Vector3(0, -interiorOffset * offset, 0);

        // moving instead of instantiating to keep prefab collectable indices
        Transform originalT = places[originalIndex].transform; // interior to be copied
        // With interiorOffset 10 and offset 2, the clone sits 20 units below the original, with
        // the same rotation.
        cloneT.SetPositionAndRotation(originalT.position + interiorOffsetV, originalT.rotation);

        foreach (Transform originalTransform in originalT)
        {
            // Copy transforms from original, cloned place to this new place based on object name
            if (isServer)
            {
                // Exits are rebuilt only on the server, as new entities from the exit's prefab
                // index; the copy links to the same other door as the original.
                ShExit originalExit;
                if (originalExit = originalTransform.GetComponent<ShExit>())
                {
                    clone.mainDoor = svManager.AddNewEntity(GetEntity(originalExit.index).gameObject, clone, originalExit.GetPosition() + interiorOffsetV, originalExit.GetRotation(), false) as ShExit;
                    clone.mainDoor.svDoor.other = originalExit.svDoor.other;
                    continue;
                }
            }

            // Children carrying an ShEntity are skipped, as are names with no matching prefab;
            // only static prefabs are recreated.
            if (!originalTransform.GetComponent<ShEntity>()) // it's a static prefab
            {
                // The name is cut at its first space so copies such as "Chair (3)" map to the
                // "Chair" prefab key.
                int index = GetObjectHash(originalTransform.name);

                if (prefabCollection.ContainsKey(index))
                {
                    // create static initial object
                    var newTransform = ((GameObject)GameObject.Instantiate(Resources.Load(prefabCollection[index]), originalTransform.position + interiorOffsetV, originalTransform.rotation, cloneT)).transform;
                    // Scale is copied because Instantiate places the object by position and
                    // rotation only.
                    newTransform.localScale = originalTransform.localScale;

                    // destroy lights and meshes on server
                    if (isServer)
                    {
                        // On the server only the first light and first renderer found in the new
                        // object are destroyed.
                        Light light;
                        if (light = newTransform.GetComponentInChildren<Light>())
                            Destroy(light);

                        MeshRenderer mesh;
                        if (mesh = newTransform.GetComponentInChildren<MeshRenderer>())
                            Destroy(mesh);
                    }
                }
            }
        }
        return clone;
    }

    /// <summary>
    /// Hashes the name up to its first space the same way Awake hashes prefab file names, so both
    /// sides produce matching keys.
    /// </summary>
    int GetObjectHash(string name)
    {
        int split = name.IndexOf(' ');

        if (split >= 0)
            name = name.Substring(0, split);

        return Animator.StringToHash(name);
    }
}
