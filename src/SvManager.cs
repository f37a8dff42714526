/*
 * Runs the authoritative game server: it reads settings, opens a game host and a master-server
 * host, and then drives everything through coroutines started from StartServerNetwork. ServerLoop
 * drains transport events. A data packet from a logged-in connection goes through the handler
 * table to the sender's svPlayer, and an unknown connection may only register or log in. Entity
 * creation always ends in AddExistingEntity, which hands out IDs. Background coroutines despawn
 * entities in sectors no player controls, pay gang salaries, expire the kick and vote queues,
 * report player counts to the master, and shut the process down in single-player mode. The receive
 * state and the byte buffer live on the shared manager, so every send and receive goes through
 * those same fields.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using UnityEngine;
using UnityEngine.Networking;

public class SvManager : MonoBehaviour
{
	[SerializeField] protected ShManager manager;
	/// <summary>
	/// Transport host ID used only for the link to the master server; the game host ID is kept in
	/// manager.host.
	/// </summary>
	private int masterHost;
	/// <summary>
	/// Connection ID on masterHost. While it is 0, SendToMaster sends nothing.
	/// </summary>
	private int masterConnection;
	public string saveVersion;

	public GameObject markerGoalPrefab;
	public GameObject markerSelfPrefab;

	public WaypointGroup playerWorldWaypoints;
	public VehicleWaypointGroup vehicleWorldWaypoints;
	/// <summary>
	/// Connection IDs accepted by ServerLoop, including ones that have not logged in yet.
	/// RemoveConnection uses membership here so that each connection is torn down only once.
	/// </summary>
	protected HashSet<int> connections = new HashSet<int>();
	/// <summary>
	/// Last count sent to the master; UpdatePlayerCount sends only when connections.Count differs
	/// from it.
	/// </summary>
	private int playerCount;

	[SerializeField] private string adminFile;
	[SerializeField] private string whitelistFile;
	[SerializeField] private string banFile;
	[SerializeField] private string settingsFile;
	public string serverInfoFile;

	public string serverName;
	public byte maxPlayers;
	public bool whitelist;

	/// <summary>
	/// IDs dequeued first by AddExistingEntity before it derives a new one from the entity count.
	/// </summary>
	public Queue<int> availableIDs = new Queue<int>();
	[NonSerialized] public IDCollection<ShApartment> apartments = new IDCollection<ShApartment>();
	/// <summary>
	/// Addresses of kicked connections, built with 600 and flushed every 5 seconds by FlushQueues;
	/// a connecting address found here is dropped at once.
	/// </summary>
	[NonSerialized] public FlushQueue<string> kickedConnections = new FlushQueue<string>(600f);
	[NonSerialized] public FlushQueue<ShPlayer> startedVote = new FlushQueue<ShPlayer>(60f);

	[NonSerialized] public HashSet<string> admins = new HashSet<string>();
	[NonSerialized] public HashSet<string> whitelisted = new HashSet<string>();
	/// <summary>
	/// Filled from banFile by ParseFile. It is reloaded on every ConnectEvent, so lines appended by
	/// AddBanned count from the next connection onward.
	/// </summary>
	[NonSerialized] public HashSet<string> bannedIPs = new HashSet<string>();

	[NonSerialized] public IDCollection<ShPlayer> players = new IDCollection<ShPlayer>();

	public int sectorRange;
	public float sectorSize;
	public float territorySize;
	[NonSerialized] public int startMoney;
	/// <summary>
	/// Sectors keyed by the place transform and the integer cell coordinates produced by GetSectorX
	/// and GetSectorZ.
	/// </summary>
	[NonSerialized] public MultiDictionary<Transform, int, int, Sector> sectors = new MultiDictionary<Transform, int, int, Sector>();
	/// <summary>
	/// Territories keyed by the rounded cell coordinates computed in GetTerritory and SetTerritory.
	/// </summary>
	[NonSerialized] public MultiDictionary<int, int, ShTerritory> territories = new MultiDictionary<int, int, ShTerritory>();
	/// <summary>
	/// Sectors that CleanupSectors examines on its next pass and then clears. GetSector passes this
	/// collection to every Sector it builds.
	/// </summary>
	[NonSerialized] public MultiDictionary<Transform, int, int, Sector> checkSectors = new MultiDictionary<Transform, int, int, Sector>();

	public Mission curMission;
	[NonSerialized] public Vote vote;
	[NonSerialized] public bool gangWar;
	[NonSerialized] public BinaryFormatter formatter;

	/// <summary>
	/// Maps a packet ID byte to its handler. It is filled once by UpdateHandlers before the hosts
	/// start, and ServerLoop uses it only for connections that already own a player.
	/// </summary>
	private Dictionary<byte, Action<NetworkReader, ShPlayer>> handler = new Dictionary<byte, Action<NetworkReader, ShPlayer>>();
	[NonSerialized] public ShPlayer mayor;
	[NonSerialized] public IDCollection<ShPlayer> votedPlayers = new IDCollection<ShPlayer>();
	[NonSerialized] public IDCollection<ShPlayer> missionPlayers = new IDCollection<ShPlayer>();
	[NonSerialized] public string[] names = { "McLane", "Bond", "Rambo", "Han", "Callahan", "Bourne", "Riggs", "Clint", "Rocky", "Leon", "Dutch", "Frank", "Ash", "Durden", "Neo", "Kirk", "Clark", "Snake", "Jones", "Connor", "Riddick", "Shaft", "Conan", "Harry", "Vincent", "Tony", "Chuck", "Lee", "Hannibal", "Chev", "Bruce", "Luke", "Dominic", "Hartman", "Arnold", "DeVito", "Verbal", "Stanley", "Gordon", "Max", "Kilgore", "Lewbowski", "Krueger", "Forrest", "Ripley", "Bates", "Vito", "CJ", "Don", "Michael", "Trevor", "Franklin", "Lester", "Lamar", "Dave", "Ron", "Wade", "Solomon", "Devin", "Steve", "Wei", "Harold", "Jimmy", "Floyd", "Lazlow", "Niko", "Roman", "Jacob", "Patrick", "Dwayne", "Dimitri", "Vladimir", "Mikhail", "Manny", "Ray", "Carl", "Frank", "Melvin", "Lance", "Sean", "Cesar", "Edward", "Jeffrey", "Freddy", "Steve", "Jackson", "Walter", "Link", "Ryu", "Freeman", "Mario", "Shepard", "Raynor", "Weyland", "Stark", "Francis", "Jack", "Corvo", "Duke", "Heisenberg", "Denton", "Garrett", "Dante", "Kong", "Isaac", "Abe", "Lucas", "Kratos", "Ezio", "Samus", "Nathan", "Raiden", "Hudson", "Parker", "Paul", "George", "Lennon", "Ringo", "Doc", "Herc", "Sebax", "Felix", "Gray", "Ripper", "Broda", "Stan", "Kyle", "Kenny", "Cartman", "Butters", "JD", "Cox", "Turk", "Kelso", "Todd" };
	/// <summary>
	/// The first entry has a null type and the refusal line, while the others pair an item base
	/// type with its buyer line.
	/// </summary>
	public BuyerType[] buyerTypes =
	{
		new BuyerType(null, "Outta my face!"),
		new BuyerType(typeof(ShWearable), "I'll buy any clothes you got"),
		new BuyerType(typeof(ShConsumable), "I need some food or drugs!"),
		new BuyerType(typeof(ShWeapon), "What weapons you got?")
	};

	/// <summary>
	/// Stores the chosen mission and starts the coroutine that drives it every frame.
	/// </summary>
	public void SetMission(int index)
	{
		curMission = manager.missions[index];
		StartCoroutine(RunMission());
	}

	/// <summary>
	/// The index is captured before the loop because the loop only ends once curMission becomes
	/// null, so ExitMission has to be reached through manager.missions instead of curMission.
	/// </summary>
	public IEnumerator RunMission()
	{
		int missionIndex = curMission.index;
		curMission.EnterMission();

		while (curMission != null)
		{
			curMission.UpdateMission();
			yield return null;
		}

		manager.missions[missionIndex].ExitMission();
	}

	/// <summary>
	/// Every 5 seconds, gives the kick queue and the vote queue a chance to drop entries, using the
	/// lifetimes they were built with.
	/// </summary>
	private IEnumerator FlushQueues()
	{
		WaitForSeconds delay = new WaitForSeconds(5f);

		while (true)
		{
			yield return delay;
			kickedConnections.Flush();
			startedVote.Flush();
		}
	}

	/// <summary>
	/// Walks the players enumeration up to a random position, since the item is picked by counting
	/// steps. With no players, Range(0, 0) yields 0, the loop body never runs, and null is
	/// returned.
	/// </summary>
	public ShPlayer GetRandomRealPlayer()
	{
		int index = UnityEngine.Random.Range(0, players.Count);
		int i = 0;

		foreach (ShPlayer player in players)
		{
			if (i == index)
			{
				return player;
			}
			else
			{
				i++;
			}
		}

		return null;
	}

	/// <summary>
	/// Picks uniformly from the first random-player list of the world waypoints.
	/// </summary>
	public ShPlayer GetRandomAIPlayer()
	{
		return playerWorldWaypoints.randomPlayers[0][UnityEngine.Random.Range(0, playerWorldWaypoints.randomPlayers[0].Count)];
	}

	/// <summary>
	/// Linear search over logged-in players by transport connection; it returns null for
	/// connections with no player, such as ones that are still logging in.
	/// </summary>
	public ShEntity FindByConnection(int connection)
	{
		foreach (ShPlayer player in players)
		{
			if (player.svPlayer.connection == connection)
			{
				return player;
			}
		}

		return null;
	}

	/// <summary>
	/// Returns null both when no player owns the connection and when the found entity is not a T.
	/// </summary>
	public T FindByConnection<T>(int connection) where T : ShEntity
	{
		return FindByConnection(connection) as T;
	}

	/// <summary>
	/// Coroutine that ends the current vote after manager.voteTime seconds, checking every 0.1 s.
	/// It is distinct from the StartVote packet handler: they are overloads, and the handler table
	/// binds the one whose signature matches Action&lt;NetworkReader, ShPlayer&gt;.
	/// </summary>
	public IEnumerator StartVote()
	{
		WaitForSeconds delay = new WaitForSeconds(0.1f);
		float endVoteTime = Time.time + manager.voteTime;

		while (Time.time < endVoteTime)
		{
			yield return delay;
		}

		vote.EndVote();
		vote = null;
		votedPlayers.Clear();
	}

	/// <summary>
	/// Floors rather than truncates, so negative coordinates land in negative cells. With
	/// sectorSize 100, x = -30 gives -1 and x = 250 gives 2.
	/// </summary>
	public int GetSectorX(float x)
	{
		return Mathf.FloorToInt(x / sectorSize);
	}

	public int GetSectorZ(float z)
	{
		return Mathf.FloorToInt(z / sectorSize);
	}

	public Sector GetSector(Transform placeT, Vector3 position)
	{
		return GetSector(placeT, GetSectorX(position.x), GetSectorZ(position.z));
	}

	/// <summary>
	/// Returns the stored sector when one exists. Otherwise it builds a fresh Sector for those
	/// coordinates and hands it checkSectors; this method never adds it to sectors.
	/// </summary>
	private Sector GetSector(Transform placeT, int x, int z)
	{
		if (sectors.ContainsKey(placeT, x, z))
		{
			return sectors[placeT, x, z];
		}
		else
		{
			return new Sector(placeT, x, z, checkSectors);
		}
	}

	/// <summary>
	/// Adding 0.5 before flooring rounds to the nearest cell, so territory cells are centered on
	/// multiples of territorySize. With territorySize 50, x = 74 gives floor(1.98) = 1 and x = 76
	/// gives floor(2.02) = 2. It returns null where no territory is registered.
	/// </summary>
	public ShTerritory GetTerritory(Vector3 position)
	{
		int x = Mathf.FloorToInt(position.x / territorySize + 0.5f);
		int z = Mathf.FloorToInt(position.z / territorySize + 0.5f);

		if (territories.ContainsKey(x, z))
		{
			return territories[x, z];
		}
		else
		{
			return null;
		}
	}

	/// <summary>
	/// Uses the same rounding as GetTerritory, so a later lookup at any point in the same cell
	/// returns this territory, and it overwrites any earlier one there.
	/// </summary>
	public void SetTerritory(Vector3 position, ShTerritory territory)
	{
		int x = Mathf.FloorToInt(position.x / territorySize + 0.5f);
		int z = Mathf.FloorToInt(position.z / territorySize + 0.5f);

		territories[x, z] = territory;
	}

	/// <summary>
	/// Once a second, it handles each sector queued in checkSectors. Random-spawned entities
	/// centered in a sector that no player controls are despawned. A sector whose controlled list
	/// is empty is dropped from sectors, and then the queue is cleared for the next pass.
	/// </summary>
	private IEnumerator CleanupSectors()
	{
		List<ShEntity> despawnEntities = new List<ShEntity>();
		WaitForSeconds delay = new WaitForSeconds(1f);

		while (true)
		{
			yield return delay;

			var enumerator = checkSectors.GetEnumerator();

			while (enumerator.MoveNext())
			{
				var sector = enumerator.Current;

				if (!sector.PlayerControlled())
				{
					// Matches are collected first and despawned afterwards, so no Despawn call
					// runs while sector.centered is being enumerated; the list is reused across
					// sectors and cleared after each one.
					foreach (var centered in sector.centered)
					{
						if (centered.svEntity.randomSpawn)
						{
							despawnEntities.Add(centered);
						}
					}

					foreach (var despawnEntity in despawnEntities)
					{
						despawnEntity.svEntity.Despawn();
					}

					despawnEntities.Clear();
				}

				if (sector.controlled.Count == 0)
				{
					sectors.Remove(sector.placeT, sector.x, sector.z);
				}
			}

			checkSectors.Clear();
		}
	}

	/// <summary>
	/// Every 60 seconds, each living member of a gang receives 10 money for each territory whose
	/// ownerIndex equals that gang's index. A gang holding 3 territories pays 30 to each living
	/// member, and a gang with none pays 0.
	/// </summary>
	public IEnumerator PaySalary()
	{
		WaitForSeconds delay = new WaitForSeconds(60f);

		while (true)
		{
			yield return delay;

			foreach (var gang in manager.gangs)
			{
				int count = 0;

				foreach (var territory in territories)
				{
					if (territory.ownerIndex == gang.gangIndex)
					{
						count++;
					}
				}

				count *= 10;

				foreach (var player in players)
				{
					if (player.job.info.gangIndex == gang.gangIndex && !player.IsDead())
					{
						player.TransferMoney(DeltaInv.AddToMe, count, true);
					}
				}
			}
		}
	}

	/// <summary>
	/// Each packet ID may be registered only once, because Dictionary.Add throws on a duplicate
	/// key, so calling this a second time on the same instance throws. StartServerNetwork calls it
	/// before the hosts open, so the table is complete before any packet arrives.
	/// </summary>
	protected void UpdateHandlers()
	{
		handler.Add((byte)Packets.Fire, Fire);
		handler.Add((byte)Packets.TransferView, TransferView);
		handler.Add((byte)Packets.TransferSearch, TransferSearch);
		handler.Add((byte)Packets.TransferShop, TransferShop);
		handler.Add((byte)Packets.TransferTrade, TransferTrade);
		handler.Add((byte)Packets.View, View);
		handler.Add((byte)Packets.Rob, Rob);
		handler.Add((byte)Packets.Collect, Collect);
		handler.Add((byte)Packets.StopInventory, StopInventory);
		handler.Add((byte)Packets.Drop, Drop);
		handler.Add((byte)Packets.TradeRequest, TradeRequest);
		handler.Add((byte)Packets.FinalizeTrade, FinalizeTrade);
		handler.Add((byte)Packets.ConfirmTrade, ConfirmTrade);
		handler.Add((byte)Packets.GetItemValue, GetItemValue);
		handler.Add((byte)Packets.CheckHit, CheckHit);
		handler.Add((byte)Packets.Reload, Reload);
		handler.Add((byte)Packets.ExitTransport, ExitTransport);
		handler.Add((byte)Packets.Drive, Drive);
		handler.Add((byte)Packets.Passenger, Passenger);
		handler.Add((byte)Packets.SetTransport, SetTransport);
		handler.Add((byte)Packets.GetEntityValue, GetEntityValue);
		handler.Add((byte)Packets.BuyEntity, BuyEntity);
		handler.Add((byte)Packets.BuyFurniture, BuyFurniture);
		handler.Add((byte)Packets.HandsUp, HandsUp);
		handler.Add((byte)Packets.ShowCrimes, ShowCrimes);
		handler.Add((byte)Packets.Search, Search);
		handler.Add((byte)Packets.Shop, Shop);
		handler.Add((byte)Packets.GetJob, GetJob);
		handler.Add((byte)Packets.QuitJob, QuitJob);
		handler.Add((byte)Packets.Restrain, Restrain);
		handler.Add((byte)Packets.Unrestrain, Unrestrain);
		handler.Add((byte)Packets.Free, Free);
		handler.Add((byte)Packets.Ticket, Ticket);
		handler.Add((byte)Packets.UpdateInput, UpdateInput);
		handler.Add((byte)Packets.UpdatePlayer, UpdatePlayer);
		handler.Add((byte)Packets.UpdateTransport, UpdateTransport);
		handler.Add((byte)Packets.UpdateRotation, UpdateRotation);
		handler.Add((byte)Packets.Jump, Jump);
		handler.Add((byte)Packets.Embark, Embark);
		handler.Add((byte)Packets.Disembark, Disembark);
		handler.Add((byte)Packets.PlaceInJail, PlaceInJail);
		handler.Add((byte)Packets.AccessATM, AccessATM);
		handler.Add((byte)Packets.Deposit, Deposit);
		handler.Add((byte)Packets.Withdraw, Withdraw);
		handler.Add((byte)Packets.LocalMessage, LocalMessage);
		handler.Add((byte)Packets.GlobalMessage, GlobalMessage);
		handler.Add((byte)Packets.Repair, Repair);
		handler.Add((byte)Packets.Process, Process);
		handler.Add((byte)Packets.SetSiren, SetSiren);
		handler.Add((byte)Packets.TrySetEquipable, TrySetEquipable);
		handler.Add((byte)Packets.StartVote, StartVote);
		handler.Add((byte)Packets.VoteYes, VoteYes);
		handler.Add((byte)Packets.Consume, Consume);
		handler.Add((byte)Packets.DrugTest, DrugTest);
		handler.Add((byte)Packets.Suicide, Suicide);
		handler.Add((byte)Packets.Stance, Stance);
		handler.Add((byte)Packets.EnterPlace, EnterPlace);
		handler.Add((byte)Packets.ExitPlace, ExitPlace);
		handler.Add((byte)Packets.VoiceChat, VoiceChat);
		handler.Add((byte)Packets.Timescale, Timescale);
		handler.Add((byte)Packets.Kick, Kick);
		handler.Add((byte)Packets.Ban, Ban);
		handler.Add((byte)Packets.Arrest, Arrest);
		handler.Add((byte)Packets.Teleport, Teleport);
		handler.Add((byte)Packets.RemoveJob, RemoveJob);
		handler.Add((byte)Packets.BombVault, BombVault);
		handler.Add((byte)Packets.SellApartment, SellApartment);
		handler.Add((byte)Packets.Invite, Invite);
		handler.Add((byte)Packets.KickOut, KickOut);
		handler.Add((byte)Packets.StealTransport, StealTransport);
		handler.Add((byte)Packets.RemoveEntity, RemoveEntity);
		handler.Add((byte)Packets.RepositionEntity, RepositionEntity);
		handler.Add((byte)Packets.RequestAdd, RequestAdd);
		handler.Add((byte)Packets.AcceptRequest, AcceptRequest);
		handler.Add((byte)Packets.DenyRequest, DenyRequest);
		handler.Add((byte)Packets.SetWearable, SetWearable);
		handler.Add((byte)Packets.FunctionKey, FunctionKey);
		handler.Add((byte)Packets.DeliverItem, DeliverItem);
		handler.Add((byte)Packets.SendCall, SendCall);
	}

	/// <summary>
	/// Every handler below reads its arguments from the reader and forwards them to the sender's
	/// svPlayer. C# evaluates arguments left to right, so the read order in each call must match
	/// the order in which the client wrote the fields.
	/// </summary>
	private void UpdateInput(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvUpdateInput(reader.ReadVector3(), reader.ReadByte());
	}

	private void UpdatePlayer(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvUpdatePlayer(reader.ReadVector3(), reader.ReadQuaternion());
	}

	private void UpdateTransport(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvUpdateTransport(reader.ReadVector3(), reader.ReadQuaternion());
	}

	private void UpdateRotation(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvUpdateRotation(reader.ReadQuaternion());
	}

	private void Fire(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvFire();
	}

	private void CheckHit(NetworkReader reader, ShPlayer sender)
	{
		// Reads, in order, a rotation, an int, a byte and another int.
		sender.svPlayer.SvCheckHit(reader.ReadQuaternion(), reader.ReadInt32(), reader.ReadByte(), reader.ReadInt32());
	}

	private void Jump(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvJump();
	}

	private void Stance(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvSetStance(reader.ReadByte());
	}

	private void TrySetEquipable(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvTrySetEquipable(reader.ReadInt32());
	}

	private void SetWearable(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvSetWearable(reader.ReadInt32());
	}

	private void ExitTransport(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvExitTransport();
	}

	private void Drive(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvDrive(reader.ReadInt32());
	}

	private void StealTransport(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvStealTransport(reader.ReadInt32());
	}

	private void Passenger(NetworkReader reader, ShPlayer sender)
	{
		// The boolean is always true when the request comes from a client packet.
		sender.svPlayer.SvPassenger(reader.ReadInt32(), true);
	}

	private void BuyEntity(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvBuyEntity(reader.ReadInt32());
	}

	private void BuyFurniture(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvBuyFurniture(reader.ReadInt32());
	}

	private void RemoveEntity(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvRemoveEntity(reader.ReadInt32());
	}

	private void RepositionEntity(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvRepositionEntity(reader.ReadInt32());
	}

	private void RequestAdd(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.RequestAdd(reader.ReadInt32());
	}

	private void AcceptRequest(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvAcceptRequest(reader.ReadInt32());
	}

	private void DenyRequest(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvDenyRequest(reader.ReadInt32());
	}

	private void EnterPlace(NetworkReader reader, ShPlayer sender)
	{
		// It is the only handler that also passes the sender itself as an argument.
		sender.svPlayer.SvEnterPlace(reader.ReadInt32(), sender);
	}

	private void ExitPlace(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvExitPlace(reader.ReadInt32());
	}

	private void VoiceChat(NetworkReader reader, ShPlayer sender)
	{
		// The voice payload is read as a length-prefixed byte array.
		sender.svPlayer.SvVoiceChat(reader.ReadBytesAndSize());
	}

	private void Timescale(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvTimescale(reader.ReadSingle());
	}

	private void StartVote(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvStartVote(reader.ReadByte(), reader.ReadInt32());
	}

	private void VoteYes(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvVoteYes();
	}

	private void ShowCrimes(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvShowCrimes(reader.ReadInt32());
	}

	private void Collect(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvCollect(reader.ReadInt32());
	}

	private void ConfirmTrade(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvConfirmTrade();
	}

	private void Drop(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvDrop();
	}

	private void FinalizeTrade(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvFinalizeTrade();
	}

	private void Free(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvFree(reader.ReadInt32());
	}

	private void GetJob(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvGetJob(reader.ReadInt32());
	}

	private void GetItemValue(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvGetItemValue(reader.ReadInt32());
	}

	private void GetEntityValue(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvGetEntityValue(reader.ReadInt32());
	}

	private void HandsUp(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvHandsUp(reader.ReadInt32());
	}

	private void QuitJob(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvQuitJob(reader.ReadInt32());
	}

	private void Reload(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvReload();
	}

	private void Restrain(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvRestrain(reader.ReadInt32());
	}

	private void Search(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvSearch(reader.ReadInt32());
	}

	private void Shop(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvShop(reader.ReadInt32());
	}

	private void StopInventory(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvStopInventory();
	}

	private void Ticket(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvTicket(reader.ReadInt32());
	}

	private void TradeRequest(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvTradeRequest(reader.ReadInt32());
	}

	private void TransferSearch(NetworkReader reader, ShPlayer sender)
	{
		// All four transfer handlers share one layout: a byte followed by two ints.
		sender.svPlayer.SvTransferSearch(reader.ReadByte(), reader.ReadInt32(), reader.ReadInt32());
	}

	private void TransferShop(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvTransferShop(reader.ReadByte(), reader.ReadInt32(), reader.ReadInt32());
	}

	private void TransferTrade(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvTransferTrade(reader.ReadByte(), reader.ReadInt32(), reader.ReadInt32());
	}

	private void TransferView(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvTransferView(reader.ReadByte(), reader.ReadInt32(), reader.ReadInt32());
	}

	private void SetTransport(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvSetTransport(reader.ReadInt32(), reader.ReadByte());
	}

	private void Unrestrain(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvUnrestrain(reader.ReadInt32());
	}

	private void View(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvView(reader.ReadInt32());
	}

	private void Rob(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvRob(reader.ReadInt32());
	}

	private void Embark(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvEmbark(reader.ReadInt32(), reader.ReadInt32());
	}

	private void Disembark(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvDisembark(reader.ReadInt32());
	}

	private void PlaceInJail(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvPlaceInJail(reader.ReadInt32());
	}

	private void AccessATM(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvAccessATM(reader.ReadInt32());
	}

	private void Deposit(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvDeposit(reader.ReadInt32());
	}

	private void Withdraw(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvWithdraw(reader.ReadInt32());
	}

	private void GlobalMessage(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvGlobalChatMessage(reader.ReadString());
	}

	private void LocalMessage(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvLocalChatMessage(reader.ReadString());
	}

	private void Repair(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvRepair(reader.ReadInt32());
	}

	private void Process(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvProcess(reader.ReadInt32());
	}

	private void SetSiren(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvSetSiren(reader.ReadBoolean());
	}

	private void Consume(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvConsume(reader.ReadInt32());
	}

	private void DrugTest(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvDrugTest(reader.ReadInt32());
	}

	private void Suicide(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvSuicide();
	}

	private void Kick(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvKick(reader.ReadInt32());
	}

	private void Ban(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvBan(reader.ReadInt32());
	}

	private void Arrest(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvArrest(reader.ReadInt32());
	}

	private void Teleport(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvTeleport(reader.ReadInt32());
	}

	private void RemoveJob(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvRemoveJob(reader.ReadInt32());
	}

	private void BombVault(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvBombVault(reader.ReadInt32());
	}

	private void SellApartment(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvSellApartment();
	}

	private void Invite(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvInvite(reader.ReadInt32());
	}

	private void KickOut(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvKickOut(reader.ReadInt32());
	}

	private void FunctionKey(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvFunctionKey(reader.ReadByte());
	}

	private void DeliverItem(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvDeliverItem(reader.ReadInt32());
	}

	private void SendCall(NetworkReader reader, ShPlayer sender)
	{
		sender.svPlayer.SvSendCall(reader.ReadByte());
	}

	/// <summary>
	/// Replaces the set's contents with every line of the file that does not start with "#",
	/// including empty lines. File errors from ReadAllLines are not caught here and happen after
	/// the set has already been cleared.
	/// </summary>
	private void ParseFile(ref HashSet<string> hashSet, string file)
	{
		hashSet.Clear();
		string[] lines = File.ReadAllLines(file);

		foreach (var line in lines)
		{
			if (!line.StartsWith("#"))
			{
				hashSet.Add(line);
			}
		}
	}

	/// <summary>
	/// Writes the username as a "#" comment line followed by the connection's address on its own
	/// line. ParseFile therefore loads only the address, which is what ServerLoop checks on
	/// connect.
	/// </summary>
	public void AddBanned(ShPlayer p)
	{
		File.AppendAllText(banFile, Environment.NewLine + "# " + p.username + Environment.NewLine + GetAddress(p.svPlayer.connection));
	}

	/// <summary>
	/// After 3 real seconds it creates an empty file at manager.serverTempFile. It then waits up to
	/// 20 seconds for a first connection and polls once a second until no connections remain, at
	/// which point it quits. If nobody connects within 20 seconds, the second loop is skipped and
	/// the application quits right away.
	/// </summary>
	private IEnumerator SingleplayerLoop()
	{
		yield return new WaitForSecondsRealtime(3f);
		File.Create(manager.serverTempFile).Close();
		float endServerTimeout = Time.time + 20f;

		while (connections.Count == 0 && Time.time < endServerTimeout)
		{
			yield return null;
		}

		WaitForSeconds delay = new WaitForSeconds(1f);

		while (connections.Count > 0)
		{
			yield return delay;
		}

		Application.Quit();
	}

	public void UpdateAdmins()
	{
		ParseFile(ref admins, adminFile);
	}

	public void UpdateWhitelisted()
	{
		ParseFile(ref whitelisted, whitelistFile);
	}

	public void UpdateBannedIPs()
	{
		ParseFile(ref bannedIPs, banFile);
	}

	/// <summary>
	/// Waypoints and the formatter are set up before anything can load a save. The formatter gets
	/// surrogates so that Vector3 and Quaternion are serialized through the given surrogate
	/// classes.
	/// </summary>
	public void StartServerNetwork()
	{
		playerWorldWaypoints.Initialize(manager);
		vehicleWorldWaypoints.Initialize(manager);
		SurrogateSelector selector = new SurrogateSelector();
		selector.AddSurrogate(typeof(Vector3), new StreamingContext(StreamingContextStates.All), new Vector3SerializationSurrogate());
		selector.AddSurrogate(typeof(Quaternion), new StreamingContext(StreamingContextStates.All), new QuaternionSerializationSurrogate());
		formatter = new BinaryFormatter();
		formatter.SurrogateSelector = selector;

		// Settings are "key = value" lines with "#" comments; lines without "=" are skipped and
		// unknown keys are ignored.
		string[] settingLines = File.ReadAllLines(settingsFile);

		foreach (var settingLine in settingLines)
		{
			if (settingLine.StartsWith("#"))
			{
				continue;
			}

			// Only the part between the first and second "=" is used, so "ServerName = A=B" sets
			// the name to "A".
			string[] lineSplit = settingLine.Split('=');

			if (lineSplit.Length < 2)
			{
				continue;
			}

			lineSplit[0] = lineSplit[0].Trim();
			lineSplit[1] = lineSplit[1].Trim();

			switch (lineSplit[0])
			{
				case "ServerName":
					serverName = lineSplit[1];
					break;
				case "Players":
					// When parsing fails, TryParse sets the out value to its default. "Players =
					// 300" is out of byte range and leaves maxPlayers at 0, and an unparsable
					// "Whitelist" leaves whitelist false.
					byte.TryParse(lineSplit[1], out maxPlayers);
					break;
				case "Whitelist":
					Boolean.TryParse(lineSplit[1], out whitelist);
					break;
				default:
					break;
			}
		}

		UpdateHandlers();
		manager.InitializeNetwork();

		// The game host takes maxPlayers connections on the configured port. The master host is a
		// separate host with room for one connection.
		manager.host = manager.StartHost(maxPlayers, manager.serverPort);
		masterHost = manager.StartHost(1, 0);

		// None of the loops start unless both hosts opened. The single-player argument wins over
		// the batch-mode one, and only batch mode connects to the master and reports player
		// counts.
		if (manager.host >= 0 && masterHost >= 0)
		{
			StartCoroutine(ServerLoop());
			StartCoroutine(CleanupSectors());
			StartCoroutine(PaySalary());
			StartCoroutine(FlushQueues());

			if (Environment.CommandLine.Contains(manager.singleplayerArgument))
			{
				StartCoroutine(SingleplayerLoop());
			}
			else if (Environment.CommandLine.Contains(manager.batchmodeArgument))
			{
				ConnectToMaster();
				StartCoroutine(UpdatePlayerCount());
			}
		}
	}

	/// <summary>
	/// A failed connect is only logged and not retried. On success a fresh MasterLoop is started,
	/// which takes over the reconnect logic from then on.
	/// </summary>
	private void ConnectToMaster()
	{
		masterConnection = NetworkTransport.Connect(masterHost, manager.masterAddress, manager.masterPort, 0, out manager.rError);

		if ((NetworkError)manager.rError != NetworkError.Ok || masterConnection == Connection.Error)
		{
			Debug.Log("Exception: Could not connect to master");
			return;
		}

		StartCoroutine(MasterLoop());
	}

	/// <summary>
	/// Order matters here. Saved data and the connection are attached before ApplyPrePlayerData,
	/// the player gets its ID and is initialized in AddExistingEntity, and only then is
	/// ApplyPostPlayerData applied. The spawned object is parented under the first place.
	/// </summary>
	public void LoadSavedPlayer(PlayerData playerData, int connection)
	{
		var player = Instantiate(manager.GetEntity(playerData.skinEntityIndex).gameObject, manager.places[0].transform).GetComponent<ShPlayer>();
		player.svPlayer.playerData = playerData;
		player.svPlayer.connection = connection;
		player.svPlayer.ApplyPrePlayerData();
		AddExistingEntity(player);
		player.svPlayer.ApplyPostPlayerData();
	}

	/// <summary>
	/// Name, pass hash, wearables and connection are set before AddExistingEntity initializes the
	/// player. Wearables, starting money and the first save come after it, so the save already
	/// holds the new ID and money.
	/// </summary>
	public void AddNewPlayer(GameObject prefab, Transform t, string playerName, int passhash, byte[] wearableIndices, int connection)
	{
		var player = Instantiate(prefab, t.position, t.rotation, manager.places[0].transform).GetComponent<ShPlayer>();
		player.username = playerName;
		player.svPlayer.passhash = passhash;
		player.svPlayer.wearableIndices = wearableIndices;
		player.svPlayer.connection = connection;
		AddExistingEntity(player);
		player.svPlayer.SetInitialWearables();
		player.TransferMoney(DeltaInv.AddToMe, startMoney, true);
		player.svPlayer.Save();
	}

	/// <summary>
	/// Spawns at the origin under the first place. The randomSpawn flag lets CleanupSectors despawn
	/// it when its sector has no controlling player.
	/// </summary>
	public ShEntity AddRandomSpawn(GameObject prefab)
	{
		var entity = Instantiate(prefab, Vector3.zero, Quaternion.identity, manager.places[0].transform).GetComponent<ShEntity>();
		entity.svEntity.randomSpawn = true;
		entity.svEntity.respawnable = true;
		AddExistingEntity(entity);

		return entity;
	}

	/// <summary>
	/// Schedules a fresh copy of the entity's prefab, looked up by its index, at the entity's
	/// current place, position and rotation after 60 seconds, marked respawnable.
	/// </summary>
	public void RespawnEntity(ShEntity entity)
	{
		AddNewEntity(manager.GetEntity(entity.index).gameObject, entity.GetPlace(), entity.GetPosition(), entity.GetRotation(), true, 60f);
	}

	public void AddNewEntity(GameObject prefab, Place place, Vector3 position, Quaternion rotation, bool respawnable, float delay)
	{
		StartCoroutine(AddNewEntityCoroutine(prefab, place, position, rotation, respawnable, delay));
	}

	/// <summary>
	/// The wait is game time, so it stretches or shrinks with the time scale.
	/// </summary>
	private IEnumerator AddNewEntityCoroutine(GameObject prefab, Place place, Vector3 position, Quaternion rotation, bool respawnable, float delay)
	{
		yield return new WaitForSeconds(delay);
		AddNewEntity(prefab, place, position, rotation, respawnable);
	}

	public ShEntity AddNewEntity(GameObject prefab, Place place, Vector3 position, Quaternion rotation, bool respawnable)
	{
		var entity = Instantiate(prefab, position, rotation, place.transform).GetComponent<ShEntity>();
		entity.svEntity.respawnable = respawnable;
		AddExistingEntity(entity);

		return entity;
	}

	/// <summary>
	/// The entity is created without a parent, and it gets its own empty subscriber collection
	/// before initialization. Each given player is added afterwards through AddSubscribedPlayer.
	/// </summary>
	public ShEntity AddNewEntity(GameObject prefab, IDCollection<ShPlayer> subscribedPlayers, Vector3 position, Quaternion rotation)
	{
		var entity = Instantiate(prefab, position, rotation).GetComponent<ShEntity>();
		entity.svEntity.subscribedPlayers = new IDCollection<ShPlayer>();
		AddExistingEntity(entity);

		foreach (var player in subscribedPlayers)
		{
			entity.svEntity.AddSubscribedPlayer(player);
		}

		return entity;
	}

	/// <summary>
	/// Reuses a queued ID when one is available; otherwise it takes the entity count plus one, so
	/// with 5 registered entities and an empty queue the new one gets 6. PreInitialize must run
	/// before Initialize, because it hands over the ID, the manager and this server.
	/// </summary>
	public void AddExistingEntity(ShEntity entity)
	{
		int index;

		if (availableIDs.Count > 0)
		{
			index = availableIDs.Dequeue();
		}
		else
		{
			index = manager.entities.Count + 1;
		}

		entity.PreInitialize(index, manager, this);
		entity.Initialize();
	}

	public bool SaveExists(string username)
	{
		return File.Exists(GetSavePath(username));
	}

	/// <summary>
	/// The file name is the integer hash of the username, under PlayerData in the persistent data
	/// path.
	/// </summary>
	public string GetSavePath(string username)
	{
		return Application.persistentDataPath + "/PlayerData/" + Animator.StringToHash(username) + ".dat";
	}

	private bool ValidUsername(string username)
	{
		// The length is checked after CleanString, so surrounding quotes and spaces do not count.
		return username.Length >= 3 && username.Length <= 16;
	}

	/// <summary>
	/// When the whitelist is on, the file is re-read on every check, so edits take effect without a
	/// restart.
	/// </summary>
	private bool HandleWhitelist(string username)
	{
		if (whitelist)
		{
			UpdateWhitelisted();
			return whitelisted.Contains(username);
		}
		else
		{
			return true;
		}
	}

	/// <summary>
	/// Turns both double and single quotes into spaces and then trims, so "'Bob'" becomes "Bob"
	/// while "O'Neil" becomes "O Neil".
	/// </summary>
	private void CleanString(ref string s)
	{
		s = s.Replace('\"', ' ');
		s = s.Replace('\'', ' ');
		s = s.Trim();
	}

	/// <summary>
	/// Registration goes ahead when the cleaned name is 3 to 16 characters long, passes the
	/// whitelist, is not logged in, and either has no save or a save GoodSave accepts. GoodSave
	/// also returns true when it deleted an unreadable or outdated save, which lets the name be
	/// created again. Any other outcome is answered with FailPassword.
	/// </summary>
	private void SvRegister(byte skinIndex, string username, int passhash, byte[] wearables, int connection)
	{
		if (skinIndex < 0 || skinIndex >= manager.skinPrefabs.Length)
		{
			Disconnect(connection);
			return;
		}

		GameObject skinPrefab = manager.skinPrefabs[skinIndex];
		CleanString(ref username);

		if (ValidUsername(username) && HandleWhitelist(username) && !LoggedIn(username) && (!SaveExists(username) || (SaveExists(username) && GoodSave(username, passhash, out _))))
		{
			AddNewPlayer(skinPrefab, manager.GetRandomSpawn(), username, passhash, wearables, connection);
		}
		else
		{
			FailPassword(connection);
		}
	}

	/// <summary>
	/// Login needs an existing save. A null playerData covers a wrong pass hash as well as a save
	/// that GoodSave just deleted as unreadable or outdated, and both are answered with
	/// FailPassword.
	/// </summary>
	private void SvLogin(string username, int passhash, int connection)
	{
		CleanString(ref username);

		if (HandleWhitelist(username) && SaveExists(username) && !LoggedIn(username))
		{
			GoodSave(username, passhash, out PlayerData playerData);

			if (playerData != null)
			{
				LoadSavedPlayer(playerData, connection);
			}
			else
			{
				FailPassword(connection);
			}
		}
		else
		{
			FailPassword(connection);
		}
	}

	private bool LoggedIn(string username)
	{
		foreach (var player in players)
		{
			if (player.username == username)
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// It returns false only when the pass hash differs. A save that fails to deserialize, or whose
	/// saveVersion differs from this server's, is deleted and reported as true with null
	/// playerData. A matching password and version return true together with the loaded data, which
	/// is why callers look at playerData and not just the result.
	/// </summary>
	private bool GoodSave(string username, int passhash, out PlayerData playerData)
	{
		string path = GetSavePath(username);
		FileStream file = File.OpenRead(path);
		playerData = null;

		try
		{
			playerData = (PlayerData)formatter.Deserialize(file);
		}
		catch (Exception ex)
		{
			Debug.Log("Exception: Failed to serialize PlayerData: " + ex.Message);
			file.Close();
			File.Delete(path);

			playerData = null;
			return true;
		}

		file.Close();

		if (passhash == playerData.passhash)
		{
			if (saveVersion == playerData.saveVersion)
			{
				return true;
			}
			else
			{
				File.Delete(path);
				playerData = null;
				return true;
			}
		}
		else
		{
			playerData = null;
			return false;
		}
	}

	private void FailPassword(int connection)
	{
		SendToConnection(connection, Channel.Reliable, ClPacket.FailPassword);
	}

	/// <summary>
	/// Reads the version string that follows the packet ID. A read failure counts as a mismatch,
	/// and the result compares exact string equality with manager.version.
	/// </summary>
	private bool CheckVersion()
	{
		string version = string.Empty;

		try
		{
			version = manager.reader.ReadString();
		}
		catch(Exception ex)
		{
			Debug.Log("Exception: Failed to read version: " + ex.Message);
			return false;
		}

		return version == manager.version;
	}

	/// <summary>
	/// Events are drained without yielding until the transport reports Nothing, so each frame
	/// handles every queued event. Only a WrongHost error stops the server, by quitting and then
	/// killing the process. Any other error drops the reported connection.
	/// </summary>
	private IEnumerator ServerLoop()
	{
		while (true)
		{
			manager.rData = NetworkTransport.ReceiveFromHost(manager.host, out manager.rConnection, out manager.rChannel, manager.buffer, manager.buffer.Length, out manager.rDataSize, out manager.rError);

			if ((NetworkError)manager.rError != NetworkError.Ok)
			{
				if ((NetworkError)manager.rError == NetworkError.WrongHost)
				{
					Debug.Log("Exception: Fatal Host Error");
					Application.Quit();
					System.Diagnostics.Process.GetCurrentProcess().Kill();
					yield break;
				}
				else
				{
					// If the failing connection belongs to the player targeted by an active kick
					// vote, it is kicked so that its address also lands in kickedConnections.
					if (vote != null && vote is VoteKick && (vote as VoteKick).player.svPlayer.connection == manager.rConnection)
					{
						Kick(manager.rConnection);
					}
					else
					{
						Disconnect(manager.rConnection);
					}
				}

				continue;
			}

			switch (manager.rData)
			{
				case NetworkEventType.DataEvent:
					// A new reader starts at the beginning of the shared receive buffer, and the
					// first byte is the packet ID.
					manager.reader = new NetworkReader(manager.buffer);
					byte packet = manager.reader.ReadByte();
					ShPlayer sender = FindByConnection<ShPlayer>(manager.rConnection);

					// Connections with a player are dispatched through the table, and unknown
					// packet IDs are ignored. Connections without a player can only send
					// CreateCharacter or LoadCharacter, and each is answered with FailPassword
					// when the version does not match.
					if (sender)
					{
						if (handler.TryGetValue(packet, out var value))
						{
							value.Invoke(manager.reader, sender);
						}
					}
					else if (packet == (byte)Packets.CreateCharacter)
					{
						if (CheckVersion())
						{
							SvRegister(manager.reader.ReadByte(), manager.reader.ReadString(), manager.reader.ReadInt32(), manager.reader.ReadBytesAndSize(), manager.rConnection);
						}
						else
						{
							FailPassword(manager.rConnection);
						}
					}
					else if (packet == (byte)Packets.LoadCharacter)
					{
						if (CheckVersion())
						{
							SvLogin(manager.reader.ReadString(), manager.reader.ReadInt32(), manager.rConnection);
						}
						else
						{
							FailPassword(manager.rConnection);
						}
					}
					break;
				case NetworkEventType.ConnectEvent:
					// The ban file is reloaded on each connect, so bans added with AddBanned count
					// from the next connection onward.
					UpdateBannedIPs();

					// A connection ID already in the set is rejected and disconnected. A new one
					// stays in the set even when its address is then refused, until Disconnect
					// removes it.
					if (!connections.Add(manager.rConnection))
					{
						Debug.Log("Exception: Bad hash disconnect from: " + manager.rConnection);
						Disconnect(manager.rConnection);
					}
					else
					{
						string address = GetAddress(manager.rConnection);

						if (bannedIPs.Contains(address) || kickedConnections.Contains(address))
						{
							Disconnect(manager.rConnection);
						}
					}
					break;
				case NetworkEventType.DisconnectEvent:
					RemoveConnection(manager.rConnection);
					break;
				case NetworkEventType.Nothing:
					yield return null;
					break;
			}
		}
	}

	/// <summary>
	/// Every 5 seconds, reports the number of open connections to the master, but only when it
	/// changed, sent as a byte.
	/// </summary>
	private IEnumerator UpdatePlayerCount()
	{
		WaitForSeconds delay = new WaitForSeconds(5f);

		while (true)
		{
			yield return delay;

			if (connections.Count != playerCount)
			{
				playerCount = connections.Count;
				SendToMaster(MasterPacket.PlayerCount, (byte)playerCount);
			}
		}
	}

	/// <summary>
	/// On a receive error or a master disconnect, it waits 30 real seconds, reconnects and ends.
	/// ConnectToMaster starts a new MasterLoop, so at most one loop runs per connection. Server
	/// info is sent each time the connection is established.
	/// </summary>
	private IEnumerator MasterLoop()
	{
		WaitForSeconds delay = new WaitForSeconds(0.1f);

		while (true)
		{
			manager.rData = NetworkTransport.ReceiveFromHost(masterHost, out manager.rConnection, out manager.rChannel, manager.buffer, manager.buffer.Length, out manager.rDataSize, out manager.rError);

			if ((NetworkError)manager.rError != NetworkError.Ok)
			{
				Debug.Log("Exception: Master Receiving Error " + manager.rError);
				NetworkTransport.Disconnect(masterHost, masterConnection, out manager.rError);
				yield return new WaitForSecondsRealtime(30f);
				ConnectToMaster();
				yield break;
			}

			switch (manager.rData)
			{
				case NetworkEventType.ConnectEvent:
					SendToMaster(MasterPacket.Info, manager.version, serverName, maxPlayers, whitelist);
					break;
				case NetworkEventType.DisconnectEvent:
					yield return new WaitForSecondsRealtime(30f);
					ConnectToMaster();
					yield break;
				case NetworkEventType.Nothing:
					yield return delay;
					break;
			}
		}
	}

	/// <summary>
	/// The message is a packet byte followed by each argument written through manager.WriteObject
	/// into the shared buffer, and only writer.Position bytes are sent. Send failures are logged
	/// and not retried.
	/// </summary>
	public void SendToMaster(byte packet, params object[] args)
	{
		if (masterConnection == 0)
		{
			return;
		}

		manager.writer = new NetworkWriter(manager.buffer);
		manager.writer.Write(packet);

		foreach (var arg in args)
		{
			manager.WriteObject(arg);
		}

		args = null;

		if (!NetworkTransport.Send(masterHost, masterConnection, Channel.Reliable, manager.buffer, manager.writer.Position, out manager.rError) || (NetworkError)manager.rError != NetworkError.Ok)
		{
			Debug.Log("Exception: Master Sending Error: " + manager.rError);
		}
	}

	/// <summary>
	/// Uses the same framing as SendToMaster but on the game host and the given channel. Connection
	/// 0 is skipped, and the send result is not checked.
	/// </summary>
	public void SendToConnection(int connection, int channel, byte packet, params object[] args)
	{
		if (connection == 0)
		{
			return;
		}

		manager.writer = new NetworkWriter(manager.buffer);
		manager.writer.Write(packet);

		foreach (var arg in args)
		{
			manager.WriteObject(arg);
		}

		args = null;

		NetworkTransport.Send(manager.host, connection, channel, manager.buffer, manager.writer.Position, out manager.rError);
	}

	/// <summary>
	/// The address has to be read before Disconnect, while the transport still knows the
	/// connection.
	/// </summary>
	public void Kick(int connection)
	{
		kickedConnections.Add(GetAddress(connection));
		Disconnect(connection);
	}

	public void Disconnect(int connection)
	{
		NetworkTransport.Disconnect(manager.host, connection, out manager.rError);
		RemoveConnection(connection);
	}

	/// <summary>
	/// Only a connection that was still in the set destroys its player. When Disconnect is followed
	/// by the transport's DisconnectEvent for the same ID, the second call does nothing.
	/// </summary>
	private void RemoveConnection(int connection)
	{
		if (connections.Remove(connection))
		{
			var entity = FindByConnection(connection);

			if (entity)
			{
				entity.Destroy();
			}
		}
	}

	/// <summary>
	/// Asks the transport for the connection's remote address; the other connection details it
	/// returns are discarded.
	/// </summary>
	public string GetAddress(int connection)
	{
		NetworkTransport.GetConnectionInfo(manager.host, connection, out string address, out _, out _, out _, out manager.rError);
		return address;
	}
}
