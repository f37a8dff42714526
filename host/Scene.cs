/*
 * Builds in code the whole scene the game loads. It puts the three managers on one root, which is
 * also the UI root, and builds the camera, the menu prefabs, one placeholder prefab for each
 * entity kind, and the places with instances placed in them. Named values are written into
 * serialized fields by reflection through Set and Convert, and every field still unset afterwards
 * gets a default from Fill and FillObject. Build is the only entry and its order matters. The
 * static material, clip and entity list must exist before any kind is made. Menus must run before
 * Entities, which reads actionMenu. The managers are filled only at the end, so every value set
 * earlier is kept.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// What the engine would load from the scene file: one object with the managers (also the UI
/// root), the camera, the menus as prefabs, the places and one placeholder prefab for each kind of
/// entity. Art is left out: an empty material, texture, sprite or sound stands where code needs one.
/// </summary>
public static class Scene
{
    /// <summary>
    /// The one placeholder material: every kind's renderer shares it, and the manager's cloud and
    /// sky materials are made from it.
    /// </summary>
    static Material material;
    /// <summary>
    /// A one-sample, one-channel clip at 8000 Hz. FillObject puts it into every unset AudioClip[]
    /// field, and the client manager's sound lists are built from it.
    /// </summary>
    static AudioClip clip;
    /// <summary>
    /// Null until Menus sets it. List reads it for every list button, so any list menu made before
    /// Menus runs gets a null action menu.
    /// </summary>
    static GameObject actionMenu;
    /// <summary>
    /// Every kind in creation order, so each entity's index equals its position here. Build copies
    /// it into manager.entityArray once Entities is done.
    /// </summary>
    static List<ShEntity> entities;

    /// <summary>
    /// Runs in one pass, and the order of its steps is needed: placeholders, then managers and
    /// menus, then the world, then entities, then the places and the final fill.
    /// </summary>
    public static void Build()
    {
        // Kind and the manager's sky material both read this field, so it is set before anything
        // else is built.
        material = new Material(Shader.Find("Standard"));
        clip = AudioClip.Create("Clip", 1, 1, 8000, false);
        entities = new List<ShEntity>();

        // The root carries the EventSystem and a RectTransform because the client manager's UIRect
        // is this object's transform, so every UI prefab is shown under it.
        var root = Obj("Manager", null, typeof(RectTransform), typeof(EventSystem));
        var manager = root.AddComponent<ShManager>();
        var svManager = root.AddComponent<SvManager>();
        var clManager = root.AddComponent<ClManager>();
        // Values are given loosely typed and Convert adapts them. An int such as -10 for
        // waterLevel or 10 for collisionDamageMinimum goes through ChangeType to the field's own
        // type. The 400 by 400 bounds centred on the origin cover exactly the ground laid out
        // below, from -200 to 200 on x and z.
        Set(manager, "clManager", clManager, "svManager", svManager, "mainCamera", Camera(),
            "version", "1.0", "versionURL", "http://127.0.0.1:5580/version", "serverlistURL", "http://127.0.0.1:5580/serverlist",
            "newsURL", "http://127.0.0.1:5580/news", "masterAddress", "127.0.0.1", "localHost", "127.0.0.1",
            "applicationName", System.IO.Path.Combine(AppContext.BaseDirectory, "Game"), "batchmodeArgument", "-batchmode", "singleplayerArgument", "-singleplayer",
            "nographicsArgument", "-nographics", "grassTag", "Grass", "fireTag", "Fire", "usernameKey", "Username",
            "passwordKey", "Password", "hSensitivityKey", "HSensitivity", "vSensitivityKey", "VSensitivity", "volumeKey", "Volume",
            "bounds", new Bounds(Vector3.zero, new Vector3(400, 100, 400)), "collisionDamageMinimum", 10, "collisionDamageScalar", 1,
            "apartmentLimit", 10, "capsuleHeight", 3.8f, "headLocalPosition", new Vector3(0, 1.6f, 0),
            "waterLevel", -10, "timeScale", 0.1f, "waveScale", 0.5f, "cloudOffset", new Vector3(1, 0, 0),
            "cloudsMaterial", material, "skyMat", new Material(material) { mainTexture = new Texture2D(4, 4) },
            "waterTile", new Mesh { vertices = new[] { Vector3.zero, Vector3.right, Vector3.forward } },
            "offsetsRYG", new[] { 0.5f, 0, -0.5f }, "colorsRYG", new[] { Color.red, Color.yellow, Color.green },
            "debrisPrefab", Effect("Debris"), "sparksPrefab", Effect("Sparks"), "bloodPrefab", Effect("Blood"),
            "trailPrefab", Prefab("Trail", typeof(LineRenderer)));
        // The waypoint groups differ only in type and offset: the vehicle ring is the player ring
        // moved 4 along x and 4 along z.
        Set(svManager, "manager", manager, "saveVersion", "1", "sectorRange", 2, "sectorSize", 64, "territorySize", 100,
            "adminFile", Beside("admins.txt"), "whitelistFile", Beside("whitelist.txt"), "banFile", Beside("bans.txt"),
            "settingsFile", Beside("settings.txt"), "serverInfoFile", Beside("serverinfo.txt"),
            "markerGoalPrefab", Prefab("MarkerGoal", typeof(SpriteRenderer)), "markerSelfPrefab", Prefab("MarkerSelf", typeof(SpriteRenderer)),
            "playerWorldWaypoints", Waypoints<WaypointGroup>("PlayerWaypoints", 0), "vehicleWorldWaypoints", Waypoints<VehicleWaypointGroup>("VehicleWaypoints", 4));
        // The consumable clip list has four entries, as many as the consumables made in Entities.
        Set(clManager, "manager", manager, "UIRect", root.transform, "messageLimit", 10, "footstepClips", new[] { clip },
            "consumableClips", new[] { clip, clip, clip, clip }, "mapMarkerPrefab", Prefab("MapMarker", typeof(SpriteRenderer)),
            "smokePrefab", Effect("Smoke"), "firePrefab", Effect("Flames"), "explosionPrefab", Effect("Explosion"));
        // Must come before Entities: the phone's list menu is built through List, which reads
        // actionMenu, and Menus sets it.
        Menus(clManager);

        // the world: places, spawn points, a map icon, the traffic lights, the interior's props
        var placesT = Obj("Places", null).transform;
        // Both places are children of one Places root. The manager later lists them as places 0
        // and 1.
        var outside = Obj("Outside", placesT).transform;
        var interior = Obj("Interior", placesT).transform;
        // Raising the interior 200 keeps its floor and walls apart from the outside ground.
        interior.position = new Vector3(0, 200, 0);
        // the ground, around a basin ahead of the row's left end and beyond it, its floor below the water level
        foreach (var (size, position) in new[] { (new Vector3(80, 1, 400), new Vector3(-160, -0.5f, 0)), (new Vector3(258, 1, 400), new Vector3(71, -0.5f, 0)),
            (new Vector3(62, 1, 212), new Vector3(-89, -0.5f, -94)), (new Vector3(62, 1, 152), new Vector3(-89, -0.5f, 124)), (new Vector3(62, 1, 36), new Vector3(-89, -14.5f, 30)) })
        {
            // Each box is 1 thick with its centre 0.5 down, so its top is at 0. The ground spans x
            // from -200 to 200. The pieces at x -89 fill x -120 to -58, except z 12 to 48, where
            // the floor piece sits at -14.5 and its top is at -14, below the water level of -10.
            // The boat at (-64, -11, 30) floats in that basin.
            Box(Obj("Ground", outside, typeof(BoxCollider)), size).transform.localPosition = position;
        }
        // A thin patch with its top at 0.1, placed one step left of the turret's slot in the row.
        var grass = Box(Obj("Grass", outside, typeof(BoxCollider)), new Vector3(3, 0.1f, 3));
        grass.transform.localPosition = new Vector3(-24, 0.05f, 4);
        // Same text as the manager's grassTag, so the seed made in Entities has a place to grow.
        grass.tag = "Grass";
        // One light for each direction of the crossing. A list of one is enough for the arrays the
        // Intersection reads.
        var intersection = Obj("Intersection", outside).AddComponent<Intersection>();
        intersection.lonFlares = new[] { Obj("Lon", intersection.transform, typeof(Light)).GetComponent<Light>() };
        intersection.latFlares = new[] { Obj("Lat", intersection.transform, typeof(Light)).GetComponent<Light>() };
        // Floor and Wall are each made twice. One copy is a prefab, matching the two paths in
        // prefabArray in the same order. The other is a prop placed in the interior.
        foreach (var (prop, size, position) in new[] { ("Floor", new Vector3(20, 1, 20), new Vector3(0, -0.5f, 0)), ("Wall", new Vector3(20, 4, 1), new Vector3(0, 2, 10)) })
        {
            // Only the prefab's collider size is set here. The prefab itself is left unplaced.
            Box(Prefab(prop, typeof(BoxCollider)), size);
            // The floor's top is at the interior's height. The wall stands 4 tall on the floor's
            // far edge, at local z 10.
            Box(Obj(prop, interior, typeof(BoxCollider)), size).transform.localPosition = position;
        }
        var spawnT = Obj("Spawns", null).transform;
        // A single spawn point at the world origin. The row of entities placed in Entities sits a
        // few units ahead of it on z.
        Obj("Spawn", spawnT);
        var mapIconsT = Obj("MapIcons", null).transform;
        // Only the icon's sprite is set. It is a one-pixel sprite made on a blank 1 by 1 texture.
        Obj("ATM", mapIconsT, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>().sprite = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);
        // The Places, Spawns and MapIcons roots have to exist before the manager is given them,
        // which is why this Set runs after the world is laid out rather than with the first one.
        Set(manager, "placesT", placesT, "spawnT", spawnT, "mapIconsT", mapIconsT, "prefabArray", new[] { "Props/Floor.prefab", "Props/Wall.prefab" });

        // entity kinds, the world's entities and the lists that name them
        Entities(manager, outside, interior);
        // Place 0 is the outside. Place 1 is the interior, whose mainDoor is the exit instance
        // that Entities parented under the interior. That is why this line has to follow Entities:
        // before it, GetComponentInChildren would find nothing.
        manager.places = new List<Place> { new Place { transform = outside }, new Place { transform = interior, mainDoor = interior.GetComponentInChildren<ShExit>() } };
        // Taken after Entities, so every kind made there is included and each one's index matches
        // its slot.
        manager.entityArray = entities.ToArray();
        // Last, so only fields no earlier step has set get defaults here.
        Fill(manager, svManager, clManager);
    }

    /// <summary>
    /// Gives a path under a server folder beside the running program, for example the base
    /// directory, then server, then admins.txt.
    /// </summary>
    static string Beside(string file) => System.IO.Path.Combine(AppContext.BaseDirectory, "server", file);

    /// <summary>
    /// Builds the camera rig. The world camera hangs under the MainCamera object, and the
    /// first-person camera hangs under the world camera.
    /// </summary>
    static MainCamera Camera()
    {
        var camera = Obj("MainCamera", null).AddComponent<MainCamera>();
        var world = Obj("WorldCamera", camera.transform, typeof(Camera));
        var firstPerson = Obj("FirstPersonCamera", world.transform, typeof(Camera));
        var locations = Obj("CameraLocations", null).transform;
        var location = Obj("Location", locations).transform;
        // One sweep location running from x -20 to x 20 at height 10 and z -20. The camera's
        // sweepTime of 10 is set below.
        Obj("From", location).transform.position = new Vector3(-20, 10, -20);
        Obj("To", location).transform.position = new Vector3(20, 10, -20);
        // Each effect or post-process part gets its own child object named after it, so one named
        // component stands for each.
        Behaviour Part(string name) => Obj(name, camera.transform, typeof(Behaviour)).GetComponent<Behaviour>();
        Set(camera, "worldCameraT", world.transform, "worldCamera", world.GetComponent<Camera>(), "firstPersonT", firstPerson.transform,
            "firstPersonCamera", firstPerson.GetComponent<Camera>(), "fogComponent", Part("Fog"), "occlusionComponent", Part("Occlusion"),
            "bloomComponent", Part("Bloom"), "sunShaftsComponent", Part("SunShafts"), "fogKey", "Fog", "occlusionKey", "Occlusion",
            "bloomKey", "Bloom", "sunShaftsKey", "SunShafts", "cameraLocations", locations, "sweepTime", 10,
            "effects", new[] { new CameraEffects { behaviors = new[] { Part("Intoxicated") } }, new CameraEffects { behaviors = new[] { Part("Flashed") } } });
        // Fill gives defaults to whatever the Set above left unset, and then hands back the camera
        // for the manager's mainCamera field.
        return Fill(camera);
    }

    /// <summary>
    /// Builds a four-node ring of waypoints. Each node is linked to the node after it and the node
    /// before it.
    /// </summary>
    static WaypointGroup Waypoints<T>(string name, float offset) where T : WaypointGroup
    {
        var group = Obj(name, null).AddComponent<T>();
        var nodes = new List<WaypointNode>();
        // behind the spawn point, beyond the sectors that count the row's 10 players, as a sector with 10 spawns no more
        foreach (var corner in new[] { new Vector3(-40, 0, -176), new Vector3(40, 0, -176), new Vector3(40, 0, -136), new Vector3(-40, 0, -136) })
        {
            var node = Obj("Node", group.transform).AddComponent<WaypointNode>();
            // With offset 4, the first corner (-40, 0, -176) becomes (-36, 0, -172).
            node.transform.position = corner + new Vector3(offset, 0, offset);
            nodes.Add(node);
        }
        for (int i = 0; i < nodes.Count; i++)
        {
            // Adding 1 and adding 3 modulo 4 give the next and the previous node. Node 0 gets
            // nodes 1 and 3, and node 3 gets nodes 0 and 2, so the ring can be walked both ways.
            nodes[i].neighbors = new[] { nodes[(i + 1) % nodes.Count], nodes[(i + 3) % nodes.Count] };
        }
        return group;
    }

    // MENUS

    static void Menus(ClManager clManager)
    {
        // Set first: every list button built afterwards through List reads it.
        actionMenu = UI<ButtonActionMenu>("ButtonActionMenu", "actionButton", ActionButton());
        // Controls and settings are each made once, and the same prefab is given to both the main
        // menu and the pause menu.
        var controls = List<ControlsMenu, ClControlButton>("remapPanel", UI<RemapPanel>("RemapPanel"));
        var settings = List<SettingsMenu, ClResolutionButton>();
        // Menus not named here are still made by FillObject if the client manager has fields for
        // them, but only as plain child objects without a menu component.
        Set(clManager,
            "mainMenu", UI<MainMenu>("MainMenu", "serversMenu", List<ServersMenu, ClServerButton>(), "controlsMenu", controls,
                "settingsMenu", settings, "creditsMenu", UI<Menu>("CreditsMenu")),
            "pauseMenu", UI<PauseMenu>("PauseMenu", "controlsMenu", controls, "settingsMenu", settings),
            "entityActionMenu", UI<EntityActionMenu>("EntityActionMenu", "actionButton", ActionButton()),
            "equipmentInventoryMenu", Inventory<EquipmentMenu>(ButtonType.Unequipped),
            "furnitureInventoryMenu", Inventory<FurnitureMenu>(ButtonType.Unequipped),
            "viewInventoryMenu", Inventory<ViewMenu>(ButtonType.Mine),
            "shoppingInventoryMenu", Inventory<ShoppingMenu>(ButtonType.Sellable),
            "searchingInventoryMenu", Inventory<SearchingMenu>(ButtonType.Disabled),
            "searchedInventoryMenu", Inventory<SearchedMenu>(ButtonType.Disabled),
            "tradeInventoryMenu", Inventory<TradeMenu>(ButtonType.Mine),
            "timescaleMenu", UI<TimescaleMenu>("TimescaleMenu"),
            "ATMMenu", UI<ATMMenu>("ATMMenu"),
            "playersMenu", List<PlayersMenu, ClPlayerButton>(),
            "loginMenu", UI<LoginMenu>("LoginMenu", "failMessage", "Login failed"),
            "registerMenu", UI<RegisterMenu>("RegisterMenu", "failMessage", "Register failed", "wearableTexts", Texts("wearableText", typeof(WearableType))),
            "progressMenu", UI<ProgressMenu>("ProgressMenu"),
            "chatMenu", UI<ChatMenu>("ChatMenu"),
            "requestItemsMenu", List<RequestItemsMenu, ClRequestItemButton>(),
            "requestsMenu", List<RequestsMenu, ClRequestButton>(),
            "missionsMenu", List<MissionsMenu, ClMissionButton>(),
            "adminMenu", UI<AdminMenu>("AdminMenu"),
            "serverInfoMenu", UI<ServerInfoMenu>("ServerInfoMenu"),
            "crimeMenu", List<CrimeMenu, ClCrimeButton>(),
            "gameMessagePrefab", UI<Message>("GameMessage", "lifetime", 10),
            "inventoryMessagePrefab", UI<Message>("InventoryMessage", "lifetime", 5),
            "iconPrefab", UI<Icon>("Icon"),
            "HUDPrefab", UI<HUD>("HUD", "statTexts", Texts("statText", 4)),
            "timerPrefab", UI<Timer>("Timer"),
            "counterPrefab", UI<Counter>("Counter"),
            "functionMenu", UI<FunctionMenu>("FunctionMenu"),
            "voteMissionPrefab", UI<VoteMissionPanel>("VoteMissionPanel"),
            "voteKickPrefab", UI<VoteKickPanel>("VoteKickPanel"));
    }

    // A UI prefab: a RectTransform root with the component, the values given and the rest filled
    static GameObject UI<T>(string name, params object[] values) where T : Component
    {
        // Set runs before Fill, so the given values are in place and Fill only supplies what is
        // still null.
        var go = Prefab(name, typeof(RectTransform));
        Fill(Set(go.AddComponent<T>(), values));
        return go;
    }

    /// <summary>
    /// Builds a list menu prefab and its button prefab. The button is named from the button type
    /// with its first two letters dropped, so ClServerButton gives ServerButton.
    /// </summary>
    static GameObject List<T, B>(params object[] values) where T : ListMenu where B : ClButton
    {
        var button = Prefab(typeof(B).Name.Substring(2), typeof(RectTransform));
        // The button gets a Button component and the shared action menu, so actionMenu must
        // already exist.
        Fill(Set(button.AddComponent<B>(), "button", button.AddComponent<Button>(), "buttonTransform", button.transform, "actionMenu", actionMenu));
        // The button is added after the caller's values, and the menu is named after its own type.
        return UI<T>(typeof(T).Name, Append(values, "button", button));
    }

    static GameObject Inventory<T>(ButtonType type) where T : InventoryMenu
    {
        // Every inventory menu shares this shape. Only the menu type and the kind of button it
        // shows differ between them.
        return List<T, ClItemButton>("myButtonType", type, "myInventoryPrefab", UI<MyInventory>("MyInventory"), "amountPanel", UI<AmountPanel>("AmountPanel"));
    }

    /// <summary>
    /// A new button prefab is made on every call. The action menu and the entity action menu each
    /// get their own.
    /// </summary>
    static GameObject ActionButton()
    {
        var button = Prefab("ActionButton", typeof(RectTransform), typeof(Button));
        // A Text child named label, under the button.
        Obj("label", button.transform, typeof(Text));
        return button;
    }

    // Placeholder texts for a serialized Text[]: the prefab's parts are made when it is filled
    static object Texts(string name, object count) => new Func<Component, object>(c =>
    {
        // The count is either an enum type, which gives one text per enum value (the register menu
        // gets one per WearableType), or a plain int, as the HUD's 4.
        var texts = new Text[count is Type type ? Enum.GetValues(type).Length : (int)count];
        for (int i = 0; i < texts.Length; i++)
        {
            // Each text becomes a child of the component that Set passes in, named with its index,
            // for example statText0 to statText3.
            texts[i] = Obj(name + i, c.transform, typeof(Text)).GetComponent<Text>();
        }
        return texts;
    });

    // ENTITIES

    static void Entities(ShManager manager, Transform outside, Transform interior)
    {
        // Items use this size, with the collider 2 tall and raised by Kind to stand on the ground.
        var small = new Vector3(0.5f, 2, 0.5f); // as tall as a player's eyes, which look straight ahead
        // The defaults come first. Set handles pairs in order, so a repeated name takes the later
        // value: Hands gives needItem false after the default true and ends up false.
        ShItem Item<T>(string name, params object[] values) where T : ShItem => Kind<T>(name, small, Append(new object[] { "itemName", name, "needItem", true }, values));

        var money = Item<ShEquipable>("Money", "value", 1);
        var hands = Item<ShWeapon>("Hands", "needItem", false, "grip", Grip.None, "damage", 10, "range", 2, "useDelay", 0.5f, "damageIndex", DamageIndex.Melee);
        var ammo = Item<ShEquipable>("Ammo", "value", 2, "weight", 0.05f);
        var pistol = Item<ShGun>("Pistol", "value", 500, "weight", 1, "grip", Grip.Pistol, "ammoItem", ammo, "damage", 25, "clipSize", 12,
            "useDelay", 0.25f, "accuracy", 0.01f, "damageIndex", DamageIndex.Gun);
        var phone = Item<ShPhone>("Phone", "value", 100, "weight", 0.2f, "grip", Grip.Phone, "menu", List<PhoneMenu, ClPhoneCallButton>());
        var handcuffs = Item<ShRetainer>("Handcuffs", "value", 100, "weight", 0.5f, "range", 3, "damageIndex", DamageIndex.Stun);
        // Giving the same item as its ammo means each use takes one pair from the user's own
        // stock.
        Set(handcuffs, "ammoItem", handcuffs); // a pair is used up on the one it cuffs
        var defibrillator = Item<ShHealer>("Defibrillator", "value", 400, "weight", 2, "range", 3, "canRevive", true, "healAmount", 100);
        var extinguisher = Item<ShExtinguisher>("Extinguisher", "value", 200, "weight", 4, "range", 8);
        // The positions matter, because they are referenced later: 0 is the Burger (placed in the
        // row, requestable, in stock), 1 is Water, 2 is Weed (the processor's output) and 3 is the
        // Bandage.
        var consumables = new ShConsumable[]
        {
            (ShConsumable)Item<ShConsumable>("Burger", "value", 10, "weight", 0.3f, "statBoost", new[] { 0.5f, 0, 0, 0 }),
            (ShConsumable)Item<ShConsumable>("Water", "value", 5, "weight", 0.5f, "consumableIndex", ConsumableIndex.Drink, "statBoost", new[] { 0, 0.5f, 0, 0 }),
            (ShConsumable)Item<ShConsumable>("Weed", "value", 50, "weight", 0.1f, "illegal", true, "consumableIndex", ConsumableIndex.Drug, "statBoost", new[] { 0, 0, 0.2f, -0.5f }),
            (ShConsumable)Item<ShConsumable>("Bandage", "value", 30, "weight", 0.1f, "consumableIndex", ConsumableIndex.Medical, "healthBoost", 30, "statBoost", new float[4]),
        };
        // One placeholder per WearableType, made with Kind directly, so they get no needItem and
        // no value, unlike the items made through Item.
        var nullWearables = new ShWearable[Enum.GetValues(typeof(WearableType)).Length];
        for (int i = 0; i < nullWearables.Length; i++)
        {
            // Named from the enum value. For the Head type, the name is NoHead and the item name
            // is No Head.
            nullWearables[i] = Kind<ShWearable>("No" + (WearableType)i, small, "itemName", "No " + (WearableType)i, "type", (WearableType)i);
        }
        var cap = (ShWearable)Item<ShWearable>("Cap", "value", 20, "weight", 0.1f, "type", WearableType.Head);
        var vest = (ShWearable)Item<ShWearable>("Vest", "value", 300, "weight", 3, "type", WearableType.Armor, "protection", 50); // percent
        // Made with Kind and not Item because it needs a taller box, 1 by 2 by 1.
        var furniture = Kind<ShFurniture>("Cabinet", new Vector3(1, 2, 1), "itemName", "Cabinet", "needItem", true, "value", 150, "weight", 5);
        // placed, it is itself (as ShPlaceable takes when unset) and uses itself up
        Set(furniture, "placeableEntity", null, "ammoItem", furniture);
        var license = Item<ShEquipable>("License", "value", 200);
        Set(manager, "money", money, "hands", hands, "toolkit", Item<ShEquipable>("Toolkit", "value", 100, "weight", 1),
            "lockpick", Item<ShEquipable>("Lockpick", "value", 50, "weight", 0.1f, "illegal", true),
            "bomb", Item<ShEquipable>("Bomb", "value", 1000, "weight", 2, "illegal", true),
            "surrender", Kind<ShEquipable>("Surrender", small, "itemName", "Surrender", "grip", Grip.Surrender, "moveSpeed", 0),
            "arrested", Kind<ShEquipable>("Arrested", small, "itemName", "Arrested", "grip", Grip.Arrested, "moveSpeed", 0.5f),
            "restrained", Kind<ShEquipable>("Restrained", small, "itemName", "Restrained", "grip", Grip.Arrested, "moveSpeed", 0),
            "handcuffs", handcuffs, "defibrillator", defibrillator, "extinguisher", extinguisher, "consumables", consumables, "nullWearable", nullWearables,
            "requestableItems", new ShItem[] { pistol, consumables[0] });

        // a processor (placed as the cabinet) makes weed of leaves, which a seed grows on grass; two
        // thrown explosives, one on contact and one timed, the turret firing the first; a flashlight
        var leaves = Item<ShDrugMaterial>("Leaves", "value", 30);
        // A GameObject is given for the placeable entity, so Convert passes it through when the
        // field takes a GameObject.
        var seed = Item<ShSeed>("Seed", "value", 20, "placeableEntity", leaves.gameObject, "growTime", 5);
        // One leaves item in, one weed out. The output refers to the consumables array by index 2.
        var processor = Kind<ShProcessor>("Processor", new Vector3(1, 2, 1), "itemName", "Processor", "needItem", true, "value", 500,
            "input", Stock((leaves, 1)), "output", Stock((consumables[2], 1)));
        var blast = new Vector3(0.3f, 0.3f, 0.3f);
        var impact = Kind<ShContact>("Impact", blast, "velocity", 10, "damage", 100, "range", 10);
        var timed = Kind<ShExplosion>("Timed", blast, "velocity", 10, "damage", 100, "range", 10, "destroyAfter", 3);
        // Only the timed one gets drag. The impact one keeps the Rigidbody's default.
        timed.positionRB.drag = 2; // it comes to rest
        impact.positionRB.mass = timed.positionRB.mass = 0.5f;
        var impactGrenade = Item<ShProjectile>("ImpactGrenade", "value", 300, "thrownEntity", impact.gameObject);
        var grenade = Item<ShProjectile>("Grenade", "value", 300, "thrownEntity", timed.gameObject);
        // All four are consumed on use by the same self-reference used for the handcuffs and the
        // cabinet.
        foreach (ShUsable used in new[] { seed, processor, impactGrenade, grenade })
        {
            Set(used, "ammoItem", used); // each is used up
        }
        // The turret's Rigidbody, its transforms and its exit point all exist already: Kind added
        // the body before filling, and the fill made a child object for each Transform field.
        var turret = Kind<ShTurret>("Turret", new Vector3(1, 2, 1), "maxStat", 200, "fireDelay", 1, "steeringCount", 0);
        // Moves the barrel, made by the fill as a child of the root, under the turret part so it
        // turns with it. Passing false keeps its local position.
        turret.barrelT.SetParent(turret.turretT, false);
        turret.turretT.localPosition = new Vector3(0, 1.5f, 0);
        turret.positionRB.mass = 2000;
        turret.exitTransform.localPosition = new Vector3(-1.5f, 0, 0);
        // The muzzle sits 1 ahead of the barrel. The turret's weapon below fires the impact
        // explosive from it.
        var muzzle = Obj("muzzle", turret.barrelT, typeof(ParticleSystem)).GetComponent<ParticleSystem>();
        muzzle.transform.localPosition = new Vector3(0, 0, 1);
        // Set on a GameObject writes each name to the first of its components that has that field,
        // so the seats, lights and weapons go to whichever part declares them.
        Set(turret.gameObject, "seats", new[] { Obj("seat", turret.transform).transform }, "lights", new[] { Obj("light", turret.transform, typeof(Light)).GetComponent<Light>() },
            "weapons", new[] { new Weapon { weaponPrefab = impact.gameObject, transform = muzzle.transform, particles = muzzle } });
        var flashlight = Item<ShLight>("Flashlight", "value", 50);
        // The light found here is one that the fill made as a child for the item's Light field.
        flashlight.GetComponentInChildren<Light>().enabled = false; // on in a player's hand

        // world entities that appear on their own
        var fire = Kind<ShDamage>("Fire", new Vector3(2, 2, 2), "radius", 3);
        // Same text as the manager's fireTag.
        fire.gameObject.tag = "Fire";
        var briefcase = Kind<ShEntity>("Briefcase", small, "hasInventory", true, "destroyEmpty", true, "destroyAfter", 300);
        Set(manager, "firePrefab", fire.gameObject, "briefcasePrefabs", new[] { briefcase.gameObject },
            "deathZonePrefab", Kind<ShDeathZone>("DeathZone", new Vector3(1, 50, 1)).gameObject);

        // players: the skins, and a merchant and the bosses placed in the world
        var options = new WearableOptions[nullWearables.Length];
        for (int i = 0; i < options.Length; i++)
        {
            options[i] = new WearableOptions { options = new[] { nullWearables[i] } };
        }
        options[(int)WearableType.Head].options = new[] { nullWearables[(int)WearableType.Head], cap };
        // Two skins share the same options. A third player kind, the merchant, is made next.
        var skin = Player("Citizen", options);
        Set(manager, "skinPrefabs", new[] { skin.gameObject, Player("Worker", options).gameObject });
        var merchant = Player("Merchant", options, "playerType", PlayerType.Merchant, "hasInventory", true,
            "initialItems", Stock((money, 5000), (pistol, 5), (ammo, 200), (consumables[0], 20), (consumables[1], 20), (consumables[3], 10),
            (cap, 5), (vest, 3), (phone, 5), (license, 10), (manager.toolkit, 5), (manager.lockpick, 5), (furniture, 5), (handcuffs, 2),
            (manager.bomb, 2), (seed, 10), (impactGrenade, 5), (grenade, 5), (flashlight, 5)));
        // a boss for each job that one hires into, in a row
        byte[] bossJobs = { JobIndex.Paramedic, JobIndex.Police, JobIndex.Firefighter, JobIndex.GangsterRed, JobIndex.GangsterGreen, JobIndex.GangsterBlue, JobIndex.Mayor, JobIndex.DeliveryDriver, JobIndex.TaxiDriver };
        // Nine bosses, one per job in the list. Each one has the same Boss prefab name and a
        // different starting job.
        var bosses = Array.ConvertAll(bossJobs, job => Player("Boss", options, "playerType", PlayerType.Boss, "startJob", job));

        // vehicles, one of them an emergency vehicle; both can be bought
        var car = Vehicle<ShVehicle>("Car", 2, license, "value", 2000);
        var police = Vehicle<ShEmergencyVehicle>("PoliceCar", 4, license, "value", 5000);
        // an airplane and a helicopter without wheels, and a boat with its motor at the stern, free to use
        var airplane = Vehicle<ShAirplane>("Airplane", 2, license, "steeringCount", 0, "thrustStrength", 12, "turnStrength", 1, "criticalAngle", 20);
        // Made through the same Vehicle builder as the others. The steering count of 0 overrides
        // the builder's steering values as far as they are used.
        var helo = Vehicle<ShHelo>("Helicopter", 2, license, "steeringCount", 0, "cyclicStrength", 2.5f);
        // The rotor is a flat 2 by 0.2 by 2 box whose centre is 0.2 above the 2-tall body.
        var rotor = Box(Obj("Rotor", helo.transform, typeof(BoxCollider)), new Vector3(2, 0.2f, 2));
        rotor.transform.localPosition = new Vector3(0, 2.2f, 0);
        Set(helo, "rotorCollider", rotor.GetComponent<BoxCollider>());
        // The motor is given as a function, so Set builds it on the boat's component at the time
        // of the call. It sits 2 back, inside the 4.5-long box, which ends at -2.25.
        var boat = Vehicle<ShBoat>("Boat", 2, license, "maxSteeringAngle", 5, "minSteeringAngle", 2, "engineFactor", 12, "stabilityFactor", 1, "motorT", new Func<Component, object>(c =>
        {
            var motor = Obj("Motor", c.transform).transform;
            motor.localPosition = new Vector3(0, 0, -2);
            return motor;
        }));
        airplane.positionRB.drag = 0.3f;
        airplane.positionRB.angularDrag = 2;
        helo.positionRB.drag = 0.5f;
        helo.positionRB.angularDrag = 5;
        boat.positionRB.drag = boat.positionRB.angularDrag = 2; // the water's: a driver's client sets the body's own, and the boat never leaves the water to swap it

        // the door to the interior and its exit inside, each the other's other side
        var apartment = Kind<ShApartment>("Apartment", new Vector3(2, 3, 0.5f), "value", 1000);
        var exit = Kind<ShExit>("Exit", new Vector3(2, 3, 0.5f));
        var jail = Kind<ShJail>("Jail", new Vector3(10, 4, 10));
        var vault = Kind<ShVault>("Vault", new Vector3(2, 3, 1), "hasInventory", true, "initialItems", Stock((money, 20000)), "bombTimer", 5);
        var safe = Kind<ShSafe>("Safe", new Vector3(1, 1, 1), "hasInventory", true, "initialItems", Stock((money, 500)));
        var crate = Kind<ShEntity>("Crate", new Vector3(1, 2, 1), "hasInventory", true, "initialItems", Stock((consumables[0], 5), (ammo, 50)));
        // Placed far from the row, at (100, 0, 100). attackTime 180 is in whatever unit the
        // territory itself uses.
        var territory = Kind<ShTerritory>("Territory", new Vector3(1, 1, 1), "ownerIndex", 0, "attackTime", 180);
        var atm = Kind<ShATM>("ATM", new Vector3(1, 2, 1));

        // a row in front of the spawn point, and behind each door a spawn point facing it; a player
        // faces ahead (nothing turns it without a mouse) and walks sideways to what it wants to use
        var placed = new (ShEntity, Transform, Vector3)[]
        {
            (atm, outside, new Vector3(0, 0, 4)), (merchant, outside, new Vector3(4, 0, 4)), (crate, outside, new Vector3(8, 0, 4)),
            (vault, outside, new Vector3(12, 0, 4)), (apartment, outside, new Vector3(16, 0, 4)), (furniture, outside, new Vector3(20, 0, 4)),
            (consumables[0], outside, new Vector3(-4, 0, 4)), (car, outside, new Vector3(-8, 0, 6)), (police, outside, new Vector3(-12, 0, 6)),
            (processor, outside, new Vector3(-16, 0, 4)), (turret, outside, new Vector3(-20, 0, 4)),
            (airplane, outside, new Vector3(-48, 0, 6)), (helo, outside, new Vector3(-56, 0, 6)), (boat, outside, new Vector3(-64, -11, 30)),
            (exit, interior, new Vector3(0, 0, 4)), (safe, interior, new Vector3(4, 0, 4)),
            (jail, outside, new Vector3(-60, 0, 60)), (territory, outside, new Vector3(100, 0, 100)),
        }.Concat(bosses.Select((boss, i) => ((ShEntity)boss, outside, new Vector3(24 + 4 * i, 0, 4)))).ToArray();
        // Set on the prefabs before they are placed, so both instances copy it. Each spawn point
        // is 3 behind its own door. The spawn-point transforms come from the fill.
        apartment.spawnPoint.localPosition = exit.spawnPoint.localPosition = new Vector3(0, 0, -3);
        // Maps each prefab to the one instance made from it. Every prefab appears once in the
        // list, so no entry is overwritten.
        var world = new Dictionary<ShEntity, ShEntity>();
        foreach (var (prefab, placeT, position) in placed)
        {
            // Each instance is parented to its place, so the positions below are local to the
            // place. The exit's position is therefore relative to the interior raised to 200.
            world[prefab] = UnityEngine.Object.Instantiate(prefab, placeT);
            world[prefab].transform.localPosition = position;
        }
        // The two doors are linked through their instances' server parts, not their prefabs, so
        // each leads to the other copy that is in the world.
        Set(world[apartment].svEntity, "other", world[exit]);
        Set(world[exit].svEntity, "other", world[apartment]);

        // jobs, gangs and the random players and their vehicles
        string[] names = { "Citizen", "Criminal", "Prisoner", "Police", "Paramedic", "Firefighter", "Red Gangster", "Green Gangster", "Blue Gangster", "Mayor", "Delivery Driver", "Taxi Driver" };
        // Jobs that are missing here get an empty item list in the loop below.
        var jobItems = new Dictionary<byte, ShInventoryItem[]>
        {
            [JobIndex.Police] = Stock((handcuffs, 1), (pistol, 1), (ammo, 60)),
            [JobIndex.Paramedic] = Stock((defibrillator, 1)),
            [JobIndex.Firefighter] = Stock((extinguisher, 1)),
            [JobIndex.Criminal] = Stock((manager.lockpick, 1)),
        };
        manager.jobInfo = new JobInfo[names.Length];
        // The job index is the position in the names array, so the names have to be in JobIndex
        // order.
        for (byte i = 0; i < names.Length; i++)
        {
            manager.jobInfo[i] = new JobInfo
            {
                jobName = names[i], jobDescription = "Work as a " + names[i], gangIndex = (sbyte)(i >= JobIndex.GangsterRed && i <= JobIndex.GangsterBlue ? i - JobIndex.GangsterRed : -1),
                items = jobItems.TryGetValue(i, out var items) ? items : new ShInventoryItem[0], maxCount = 8, spawnRate = i == JobIndex.Prisoner || i >= JobIndex.Mayor ? 0 : 1
            };
        }
        byte[] randomJobs = { JobIndex.Citizen, JobIndex.Criminal, JobIndex.Police, JobIndex.Paramedic, JobIndex.Firefighter, JobIndex.GangsterRed, JobIndex.GangsterGreen, JobIndex.GangsterBlue };
        // Two of each random job. Citizens drive the car, police drive the police car, and the
        // rest walk.
        manager.randomInfo = Array.ConvertAll(randomJobs, job => new RandomInfo
        {
            jobIndex = job, poolSize = 2, vehicles = job == JobIndex.Citizen ? new[] { car.gameObject } : job == JobIndex.Police ? new[] { police.gameObject } : new GameObject[0]
        });
        // The gang indexes and colours line up with the jobs' gangIndex values above.
        manager.gangs = new[] { new Gang { gangIndex = 0, jobIndex = JobIndex.GangsterRed, gangColor = Color.red },
            new Gang { gangIndex = 1, jobIndex = JobIndex.GangsterGreen, gangColor = Color.green }, new Gang { gangIndex = 2, jobIndex = JobIndex.GangsterBlue, gangColor = new Color(0, 0, 1) } };
        // One entry per DamageIndex value, all with the same fall chance, so a new damage kind
        // gets an entry without any change here.
        manager.damageTypes = Array.ConvertAll((DamageIndex[])Enum.GetValues(typeof(DamageIndex)), index => new DamageType { index = index, fallChance = 0.1f });
    }

    /// <summary>
    /// Every player kind has the same 1 by 2 by 1 box, speed, stats and view limit. The caller's
    /// values come first, and the shared values follow.
    /// </summary>
    static ShPlayer Player(string name, WearableOptions[] options, params object[] values)
    {
        var player = Kind<ShPlayer>(name, new Vector3(1, 2, 1), Append(values, "wearableOptions", options, "maxSpeed", 6, "maxStat", 100, "viewAngleLimit", 80));
        // Both the origin and the head bone are objects the fill made. They sit at 1.6, matching
        // the manager's headLocalPosition.
        player.originT.localPosition = player.clPlayer.headBone.localPosition = new Vector3(0, 1.6f, 0);
        player.gameObject.layer = LayerIndex.playerLayer; // which healers hit
        player.positionRB.mass = 70; // kilograms, as each kind's body: a blast pushes with an impulse
        return player;
    }

    static ShTransport Vehicle<T>(string name, int seatCount, ShItem license, params object[] values) where T : ShTransport
    {
        // The shared vehicle values come first, so a caller's value such as the airplane's
        // steeringCount is set after them and wins.
        var transport = Kind<T>(name, new Vector3(2, 2, 4.5f), Append(new object[] { "license", license, "maxSpeed", 30, "maxStat", 200, "viewAngleLimit", 80,
            "maxSteeringAngle", 35, "minSteeringAngle", 10 }, values));
        var seats = new Transform[seatCount];
        // Only ShVehicle kinds get four wheels. Other transports get an empty array.
        var wheels = new WheelCollider[transport is ShVehicle ? 4 : 0];
        for (int i = 0; i < seats.Length; i++)
        {
            seats[i] = Obj("seat" + i, transport.transform).transform;
            // Seats go in pairs, left then right, with integer division by 2 moving each pair back
            // 1.5. Seat 0 is at (-0.5, 1, 1), seat 1 at (0.5, 1, 1), and seat 2 at (-0.5, 1,
            // -0.5).
            seats[i].localPosition = new Vector3(i % 2 == 0 ? -0.5f : 0.5f, 1, 1 - i / 2 * 1.5f);
        }
        // The box is 2 wide, so its side is at x -1, and x -2 falls outside it.
        transport.exitTransform.localPosition = new Vector3(-2, 0, 1); // beside the driver's seat, outside the box
        transport.positionRB.mass = 1500;
        for (int i = 0; i < wheels.Length; i++)
        {
            wheels[i] = Obj("wheel" + i, transport.transform, typeof(WheelCollider)).GetComponent<WheelCollider>();
            // Wheels 0 and 1 are at the front (z 1.5) and wheels 2 and 3 at the back (z -1.5).
            // Even wheels are on the left (x -1) and odd wheels on the right (x 1).
            wheels[i].transform.localPosition = new Vector3(i % 2 == 0 ? -1 : 1, 0.5f, i < 2 ? 1.5f : -1.5f);
        }
        // the dashboard: what riders look at from inside, as the car's own box can't be seen from in it
        Box(Obj("Dashboard", transport.transform, typeof(BoxCollider)), new Vector3(2, 0.4f, 0.3f)).transform.localPosition = new Vector3(0, 0.8f, 2);
        // The wheels array is empty for non-ShVehicle kinds, and is set anyway so the field is
        // never null.
        Set(transport.gameObject, "seats", seats, "wheels", wheels, "lights", new[] { Obj("light", transport.transform, typeof(Light)).GetComponent<Light>() });
        if (transport is ShVehicle)
        {
            // the wheels' models apart from the wheels, which the server keeps when it drops the models; brakes five times
            // the engine, so an AI driver stops in time to turn at a corner
            Set(transport.gameObject, "engineFactor", 1, "brakeFactor", 5, "state", TransportState.ForSale, "wheelsModels", Array.ConvertAll(wheels, w => Obj("WheelModel", transport.transform).transform));
        }
        if (transport is ShEmergencyVehicle)
        {
            // The extra police light is added only to emergency vehicles.
            Set(transport.gameObject, "policeLights", new[] { Obj("policeLight", transport.transform, typeof(Light)).GetComponent<Light>() });
        }
        // Two vertices, from one corner of the 2 by 2 by 4.5 box to the opposite corner. They span
        // the same space as the raised collider, so bounds taken from the mesh match the box.
        transport.svTransport.meshFilter.mesh = new Mesh { vertices = new[] { new Vector3(-1, 0, -2.25f), new Vector3(1, 2, 2.25f) } };
        return transport;
    }

    /// <summary>
    /// Turns item and count pairs into inventory entries in the order given. The merchant's money
    /// becomes a stack of 5000.
    /// </summary>
    static ShInventoryItem[] Stock(params (ShItem item, int count)[] items) => Array.ConvertAll(items, i => new ShInventoryItem(i.item, i.count));

    // One placeholder prefab of an entity kind: its Sh, Sv and Cl parts (off until the entity is
    // initialized on a side), a box for raycasts, a renderer and the values given
    static T Kind<T>(string name, Vector3 size, params object[] values) where T : ShEntity
    {
        // The kind name is the type name without its first two letters, so ShVehicle gives
        // Vehicle, and the Sv and Cl parts are looked up as SvVehicle and ClVehicle in the same
        // assembly.
        string kind = typeof(T).Name.Substring(2);
        var go = Box(Prefab(name, typeof(BoxCollider), typeof(MeshRenderer)), size);
        // Raising the centre by half the height makes the box stand on the object's pivot, so
        // placing an entity at y 0 puts it on the ground.
        go.GetComponent<BoxCollider>().center = new Vector3(0, size.y / 2, 0);
        go.GetComponent<MeshRenderer>().sharedMaterials = new[] { material };
        if (typeof(ShPhysical).IsAssignableFrom(typeof(T)))
        {
            // Added before the entity's parts are filled, so their Rigidbody fields find this body
            // instead of getting a new child.
            go.AddComponent<Rigidbody>();
        }
        var entity = go.AddComponent<T>();
        go.AddComponent(typeof(T).Assembly.GetType("Sv" + kind));
        go.AddComponent(typeof(T).Assembly.GetType("Cl" + kind));
        // Values go in before the fill, so the fill leaves them alone.
        Set(go, values);
        foreach (var part in go.GetComponents<MonoBehaviour>())
        {
            // Every MonoBehaviour on the prefab is filled and switched off, the Sh, Sv and Cl
            // parts alike.
            Fill(part).enabled = false;
        }
        // The count before adding is the slot this entity takes. The first kind made, Money, gets
        // 0.
        entity.index = entity.sortIndex = entities.Count; // an item button is named by its sort index
        entities.Add(entity);
        return entity;
    }

    // OBJECTS AND FIELDS

    static GameObject Obj(string name, Transform parent, params Type[] components)
    {
        var go = new GameObject(name);
        // Passing false keeps the new object's local values as they are. A null parent leaves it
        // at the root.
        go.transform.SetParent(parent, false);
        foreach (var type in components)
        {
            go.AddComponent(type);
        }
        return go;
    }

    static GameObject Prefab(string name, params Type[] components)
    {
        // Unlike Obj, this takes no parent. The object comes from GameObject.CreatePrefab.
        var go = GameObject.CreatePrefab(name);
        foreach (var type in components)
        {
            go.AddComponent(type);
        }
        return go;
    }

    static GameObject Box(GameObject go, Vector3 size)
    {
        // The caller must pass an object that already has a BoxCollider. Every caller adds one
        // when it makes the object.
        go.GetComponent<BoxCollider>().size = size;
        return go;
    }

    /// <summary>
    /// Effects are made inactive and carry a particle system and an audio source.
    /// </summary>
    static GameObject Effect(string name)
    {
        var go = Prefab(name, typeof(ParticleSystem), typeof(AudioSource));
        go.SetActive(false);
        return go;
    }

    /// <summary>
    /// Returns a new array with the first array's items followed by the extra items, leaving the
    /// given array as it was.
    /// </summary>
    static object[] Append(object[] values, params object[] more)
    {
        var all = new object[values.Length + more.Length];
        values.CopyTo(all, 0);
        more.CopyTo(all, values.Length);
        return all;
    }

    /// <summary>
    /// Lists the fields that Unity would serialize. It walks from the type up through its base
    /// types and stops at the first type from Unity's own assembly. DeclaredOnly lists each level's
    /// fields once, so a subclass's fields come before its base's.
    /// </summary>
    static IEnumerable<FieldInfo> Fields(Type type)
    {
        for (; type != null && type.Assembly != typeof(MonoBehaviour).Assembly; type = type.BaseType)
        {
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                // Public or marked SerializeField, and not NonSerialized. These are the fields a
                // scene file would hold.
                if (!field.IsNotSerialized && (field.IsPublic || field.IsDefined(typeof(SerializeField))))
                {
                    yield return field;
                }
            }
        }
    }

    // Sets serialized values by field name, on the component given or on the first of an object's
    // components that has the field; a function is given the component to make the value
    static T Set<T>(T target, params object[] values)
    {
        // Values come in name and value pairs, so index i is a field name and index i + 1 is its
        // value.
        for (int i = 0; i < values.Length; i += 2)
        {
            var name = (string)values[i];
            // For a GameObject, the components are searched in their order on the object, and the
            // first that declares the name takes the value.
            var components = target is GameObject go ? go.GetComponents<MonoBehaviour>() : new object[] { target };
            foreach (var component in components)
            {
                var field = Fields(component.GetType()).FirstOrDefault(f => f.Name == name);
                if (field != null)
                {
                    // A function value is run with the matching component, so it can build
                    // children under that component, as Texts and the boat's motor do.
                    var value = values[i + 1] is Func<Component, object> make ? make((Component)component) : values[i + 1];
                    field.SetValue(component, Convert(value, field.FieldType));
                    // Leaves the search once the field is set, skipping the throw that follows.
                    goto next;
                }
            }
            // A name no component declares stops the build, so a mistyped name fails here instead
            // of being ignored.
            throw new ArgumentException(target + " has no field " + name);
            next:;
        }
        return target;
    }

    /// <summary>
    /// Adapts a loosely typed value to a field's type. A value already of the right type, or null,
    /// is returned as it is.
    /// </summary>
    static object Convert(object value, Type type)
    {
        if (value == null || type.IsInstanceOfType(value))
        {
            return value;
        }
        if (type.IsEnum)
        {
            // Turns an int or byte into the enum, for example a JobIndex byte for startJob.
            return Enum.ToObject(type, value);
        }
        if (type.IsArray && value is Array array)
        {
            // Builds a new array of the field's element type and converts each item, so an int
            // array given for a float array becomes floats.
            var converted = Array.CreateInstance(type.GetElementType(), array.Length);
            for (int i = 0; i < array.Length; i++)
            {
                converted.SetValue(Convert(array.GetValue(i), type.GetElementType()), i);
            }
            return converted;
        }
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
        {
            // Copies the items into a new list of the field's type.
            var list = (IList)Activator.CreateInstance(type);
            foreach (var item in (IEnumerable)value)
            {
                list.Add(item);
            }
            return list;
        }
        if (value is Component component && type == typeof(GameObject))
        {
            // A component given for a GameObject field becomes its object.
            return component.gameObject;
        }
        // Every other case goes through ChangeType, for example the int 10 given for a float field
        // becomes 10f.
        return System.Convert.ChangeType(value, type);
    }

    // What the scene file holds for the fields left unset: empty strings, arrays and lists, new
    // serializable objects, the object's own parts, and for UI references (texts, fields, buttons,
    // panels, child objects) and other parts a child object named after the field; sounds get a
    // clip; an entity's objects (mostly prefabs it makes) and its worn mesh (it would need the
    // skin's bones) stay unset
    static void Fill(params Component[] components)
    {
        // Fills each component in turn. Every component is its own owner, so new children go under
        // it.
        foreach (var component in components)
        {
            FillObject(component, component, 0);
        }
    }

    /// <summary>
    /// The same fill for a single component, handing it back so a call can be chained.
    /// </summary>
    static T Fill<T>(T component) where T : Component
    {
        FillObject(component, component, 0);
        return component;
    }

    static void FillObject(object target, Component owner, int depth)
    {
        foreach (var field in Fields(target.GetType()))
        {
            var value = field.GetValue(target);
            // Unity objects count as set only when they are present. Other values count as set
            // when they are not null. Either way, a set field is left as it is.
            if (value is UnityEngine.Object o ? o : value != null)
            {
                continue;
            }
            var type = field.FieldType;
            if (type == typeof(string))
            {
                value = string.Empty;
            }
            else if (type == typeof(AudioClip[]))
            {
                // Checked before the general array case, so sound lists get the clip instead of an
                // empty array.
                value = new[] { clip };
            }
            else if (type.IsArray)
            {
                value = Array.CreateInstance(type.GetElementType(), 0);
            }
            else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                value = Activator.CreateInstance(type);
            }
            else if (type == typeof(GameObject) && !(owner is ShEntity || owner is SvEntity || owner is ClEntity))
            {
                value = Obj(field.Name, owner.transform);
            }
            else if (type == typeof(Transform) || type == typeof(RectTransform))
            {
                // The new child is made with the field's own transform type, so a RectTransform
                // field gets a UI child.
                value = Obj(field.Name, owner.transform, type).transform;
            }
            else if (typeof(Component).IsAssignableFrom(type))
            {
                var own = owner.gameObject.GetComponent(type);
                // A component of the field's type already on the owner's object is used, but never
                // the owner itself. This is how positionRB finds the Rigidbody that Kind added.
                if (own && own != owner)
                {
                    value = own;
                }
                else if (type.Assembly == typeof(Component).Assembly && !type.IsAbstract && type != typeof(SkinnedMeshRenderer))
                {
                    value = Obj(field.Name, owner.transform, type).GetComponent(type);
                }
            }
            else if (type.IsSerializable && !type.IsValueType && !typeof(UnityEngine.Object).IsAssignableFrom(type) && depth < 7 && type.GetConstructor(Type.EmptyTypes) != null)
            {
                value = Activator.CreateInstance(type);
                FillObject(value, owner, depth + 1);
            }
            // Fields that no branch covers, such as value types, are written back unchanged.
            field.SetValue(target, value);
        }
    }
}
