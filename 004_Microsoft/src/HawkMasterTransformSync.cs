/*
 * Synchronises the transforms of registered network objects from the server to its clients. On the
 * server, the objects sit in three priority lists. Each send scans those lists round-robin,
 * collects up to 40 changed objects, and broadcasts them unreliably as a numbered
 * WorldTransformsSyncMessage, drawing message objects from a pool under a lock. A new client waits
 * for loading, then requests the initial state; the server replies reliably to that client alone
 * with every object changed since startup. The client orders incoming packets by sequence id,
 * interpolates any lost ones, extrapolates when its buffer runs dry, and applies each snapshot to
 * its HawkTransformSync components. Message objects are recycled through queues instead of being
 * allocated per packet.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using HawkNetworking;
using UML.UI;
using UnityEngine;

public class HawkMasterTransformSync : MonoBehaviour
{
	public const uint NetMovementSendRateTick = 1u;

	/// <summary>
	/// Upper bound on TransformsSyncMessages gathered for one broadcast, and on each chunk of an
	/// initial-state reply.
	/// </summary>
	private const int MaxTransformSendInSinglePacket = 40;

	/// <summary>
	/// Limit on consecutive extrapolated snapshots while no packet arrives; OnClientReceive resets
	/// the counter on every packet.
	/// </summary>
	private const int MaxPredicted = 3;

	/// <summary>
	/// After this many entries are checked in one list, the scan passes true to
	/// HasChangedSinceLastUpdate and freezes the index where the next send resumes.
	/// </summary>
	private const int MaxTransformSyncCheckPerFrameLocal = 100;

	/// <summary>
	/// Number of pooled client snapshot objects created in Start; the pool grows by one whenever it
	/// is found empty.
	/// </summary>
	private const int WorldSyncCacheSize = 60;

	/// <summary>
	/// Number of pooled outgoing server messages; each is returned to the pool once it has been
	/// serialised.
	/// </summary>
	private const int CacheMessageQueueSize = 10;

	/// <summary>
	/// A forward gap in sequence ids larger than this resets the buffer instead of rebuilding the
	/// missing packets.
	/// </summary>
	private const uint MaxReconstructPackets = 10u;

	private WaitForSeconds delay = new WaitForSeconds(0.1f);

	/// <summary>
	/// Entries are added by Assign and removed lazily by Unassign_Performance once they are flagged
	/// bDestroyed.
	/// </summary>
	private List<HawkTransformSyncNonUnity> highPriorityTransformsSyncs = new List<HawkTransformSyncNonUnity>(1000);

	private List<HawkTransformSyncNonUnity> mediumPriorityTransformsSyncs = new List<HawkTransformSyncNonUnity>(1000);

	private List<HawkTransformSyncNonUnity> lowPriorityTransformsSyncs = new List<HawkTransformSyncNonUnity>(1000);

	/// <summary>
	/// Client-side pool: snapshots are taken for deserialisation or reconstruction and returned
	/// after being applied or flushed.
	/// </summary>
	private Queue<WorldTransformsSyncMessage> worldSyncCache = new Queue<WorldTransformsSyncMessage>(WorldSyncCacheSize);

	/// <summary>
	/// Reused reader for the synchronous deserialisation of initial-state packets.
	/// </summary>
	private HawkNetReader networkReader = new HawkNetReader();

	/// <summary>
	/// Server-side pool shared with serialisation callbacks; every access holds
	/// waitTillCachedMessageLock, which also carries the Monitor wait/pulse between sender and
	/// serialiser.
	/// </summary>
	private Queue<WorldTransformsSyncMessage> cachedMessageQueue = new Queue<WorldTransformsSyncMessage>();

	private volatile object waitTillCachedMessageLock = new object();

	private int syncCount;

	private int iteratorCount;

	/// <summary>
	/// On the server, the next sequence id to send. On the client, the next id it expects. It wraps
	/// as a ushort.
	/// </summary>
	private ushort uniqueid;

	private int serverSentBytes;

	/// <summary>
	/// Client-side count of lost packets in the current one-second window; Update reports it and
	/// resets it.
	/// </summary>
	private uint packetsLostSec;

	private float packetsLostTime;

	private uint packetsRecieved;

	/// <summary>
	/// Round-robin cursors, one for each priority list, that persist between sends.
	/// </summary>
	private int transformSyncIndex_HI;

	private int transformSyncIndex_MID;

	private int transformSyncIndex_LOW;

	/// <summary>
	/// Base for rebuilding lost packets when the interpolation buffer is empty.
	/// </summary>
	private WorldTransformsSyncMessage clientLastEnqueuedMessage;

	/// <summary>
	/// The last two snapshots applied on the client; OnBufferEmptyFunc extrapolates from them.
	/// </summary>
	private WorldTransformsSyncMessage clientLastSnapMessage;

	private WorldTransformsSyncMessage clientLastSnapMessagePrevious;

	private ServerMasterTransformSyncData serverSyncData = new ServerMasterTransformSyncData();

	private DynamicInterpolationBuffer<WorldTransformsSyncMessage> interpolationBuffer;

	private int predictedCount;

	private float sendRateTickAdjusted = 1f;

	private WorldManager worldManager;

	private HawkNetworkManager networkManager;

	/// <summary>
	/// Number of sub-steps SendAndApply sends per tick, and the number of pooled messages required
	/// before sending; it is set to 1 every fixed step.
	/// </summary>
	private int activeCachedMessagesMinRequired;

	/// <summary>
	/// Stored once, so each incoming message reuses the same delegate instead of converting the
	/// method group again.
	/// </summary>
	private OnThreadDeserialized deserializeWorldTransformSyncCallback;

	private float serverSyncDataTime;

	/// <summary>
	/// Raised on the client once per second with (lost, received) packet counts.
	/// </summary>
	public static event Action<uint, uint> onClientPacketLostUpdated;

	public static event Action onServerPreSync;
	/// <summary>
	/// The fixed-step coroutine starts here, but it does nothing until Start assigns
	/// networkManager, because its guard tests that field first.
	/// </summary>
	private void Awake()
	{
		deserializeWorldTransformSyncCallback = DeserializeWorldTransformSyncCallback;
		StartCoroutine(FixedUpdateEnumerator());
	}

	private void Start()
	{
		// The buffer receives the server send callback and the client apply callback;
		// OnBufferEmptyFunc lets it request a predicted snapshot when it runs dry.
		interpolationBuffer = new DynamicInterpolationBuffer<WorldTransformsSyncMessage>(ServerSendWorldBuffer, OnClientSnapshot, 1u);
		interpolationBuffer.SetBufferEmptyFunc(OnBufferEmptyFunc);

		networkManager = HawkNetworkManager.DefaultInstance;

		WobblyNetworkManager.onMessageRecieved += OnMessageRecieved;
		WobblyNetworkManager.onClientConnected += OnClientConnected;

		// Both pools are filled up front so that normal traffic does not allocate.
		for (int i = 0; i < WorldSyncCacheSize; i++)
		{
			worldSyncCache.Enqueue(new WorldTransformsSyncMessage());
		}

		for (int j = 0; j < CacheMessageQueueSize; j++)
		{
			cachedMessageQueue.Enqueue(new WorldTransformsSyncMessage());
		}

		StartCoroutine(Unassign_Performance());
	}

	/// <summary>
	/// Only clients request the initial world state.
	/// </summary>
	private void OnClientConnected()
	{
		if (!WobblyNetworkManager.Instance.IsServer())
		{
			StartCoroutine(ClientRequestWorldAfterLoad());
		}
	}

	/// <summary>
	/// Polls every 0.1 s until scene loading and network-object registration have both finished. It
	/// then waits once more and re-tests both; if either has become false, the outer loop starts
	/// over. Only after that does it send the request.
	/// </summary>
	private IEnumerator ClientRequestWorldAfterLoad()
	{
		while (true)
		{
			if (!HawkSceneManager.HasFinishedAllSceneAsyncLoading())
			{
				yield return delay;
				continue;
			}
			while (!HawkNetworkManager.DefaultInstance.HasFinishedRegisteringNetworkObjects())
			{
				yield return delay;
			}
			yield return delay;
			if (HawkSceneManager.HasFinishedAllSceneAsyncLoading() && HawkNetworkManager.DefaultInstance.HasFinishedRegisteringNetworkObjects())
			{
				break;
			}
		}
		ClientRequestWorldInit();
	}

	private void OnDestroy()
	{
		WobblyNetworkManager.onMessageRecieved -= OnMessageRecieved;
		WobblyNetworkManager.onClientConnected -= OnClientConnected;
	}

	/// <summary>
	/// Entries with a priority other than High, Medium or Low are not added to any list.
	/// </summary>
	public void Assign(HawkTransformSyncNonUnity nonUnity, Vector2Int chunkPosition)
	{
		switch (nonUnity.transformSync.GetNetworkPriory())
		{
		case NetworkPriory.High:
			highPriorityTransformsSyncs.Add(nonUnity);
			break;
		case NetworkPriory.Medium:
			mediumPriorityTransformsSyncs.Add(nonUnity);
			break;
		case NetworkPriory.Low:
			lowPriorityTransformsSyncs.Add(nonUnity);
			break;
		}
	}

	public void Unassign(HawkTransformSyncNonUnity nonUnity, Vector2Int chunkPosition)
	{
	}

	/// <summary>
	/// Each frame, checks a bounded slice of every priority list, so removing destroyed entries is
	/// spread over many frames.
	/// </summary>
	private IEnumerator Unassign_Performance()
	{
		int h_Index = 0;
		int m_Index = 0;
		int l_Index = 0;
		while (true)
		{
			Unassign_Performance(ref h_Index, highPriorityTransformsSyncs);
			Unassign_Performance(ref m_Index, mediumPriorityTransformsSyncs);
			Unassign_Performance(ref l_Index, lowPriorityTransformsSyncs);
			yield return null;
		}
	}

	/// <summary>
	/// Walks backwards from a persistent cursor, checking at most 10 entries per call, and wraps to
	/// the last element when the cursor falls below 0 or past the end. Walking backwards means
	/// RemoveAt only shifts entries that have already been passed. Example: count 5, index 0 →
	/// checks 0, then wraps and checks 4,3,2,1,0,4,3,2,1, so a short list can be visited twice in
	/// one call.
	/// </summary>
	private void Unassign_Performance(ref int index, List<HawkTransformSyncNonUnity> transformSyncs)
	{
		if (transformSyncs.Count == 0)
		{
			return;
		}
		int checkedCount = 0;
		while (checkedCount < 10)
		{
			if (transformSyncs.Count == 0)
			{
				break;
			}
			if (index >= transformSyncs.Count || index < 0)
			{
				index = transformSyncs.Count - 1;
			}
			if (transformSyncs[index].bDestroyed)
			{
				transformSyncs.RemoveAt(index);
			}
			checkedCount++;
			index--;
		}
	}

	/// <summary>
	/// Each fixed step while online with players connected, advances the send/receive buffer with
	/// the server flag. Exceptions are logged rather than allowed to escape, because an uncaught
	/// exception would end the coroutine.
	/// </summary>
	private IEnumerator FixedUpdateEnumerator()
	{
		WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();
		while (true)
		{
			yield return fixedUpdate;
			if (networkManager && networkManager.IsConnected() && !networkManager.IsOffline() && networkManager.HasPlayersConnected())
			{
				try
				{
					activeCachedMessagesMinRequired = 1;
					interpolationBuffer.UpdateRecieveSendBufferFixed(networkManager.IsServer());
				}
				catch (Exception ex)
				{
					Debug.LogError(ex.ToString());
				}
			}
		}
	}

	/// <summary>
	/// Clients publish their packet-loss counters once per second, and the server publishes its
	/// frame rate. The WorldManager is looked up each frame until it exists.
	/// </summary>
	private void Update()
	{
		if (!networkManager || !networkManager.IsConnected() || !networkManager.HasPlayersConnected())
		{
			return;
		}
		if (!networkManager.IsServer())
		{
			if (Time.time - packetsLostTime >= 1f)
			{
				packetsLostTime = Time.time;
				onClientPacketLostUpdated?.Invoke(packetsLostSec, packetsRecieved);
				packetsLostSec = 0u;
				packetsRecieved = 0u;
			}
		}
		else
		{
			ServerUpdateSendSyncData();
		}

		if (!worldManager && UnitySingleton<WorldManager>.InstanceExists)
		{
			worldManager = UnitySingleton<WorldManager>.Instance;
			if (worldManager)
			{
				OnWorldManagerInitalize(worldManager);
			}
		}
	}

	/// <summary>
	/// Once per second, sends the server FPS unreliably to the other peers, clamped to 255 so it
	/// fits in a byte.
	/// </summary>
	private void ServerUpdateSendSyncData()
	{
		if (Time.time - serverSyncDataTime >= 1f)
		{
			serverSyncDataTime = Time.time;
			serverSyncData.serverFPS = (byte)Mathf.Min(UnitySingleton<GameInstance>.Instance.GetFPS(), 255);
			networkManager.HawkSendMessageOthers(HawkDeliveryMethod.Unreliable, WobblyNetworkMessages.WORLD_TRANSFORM_SYNC_SERVER_DATA, serverSyncData.SerializeNonAlloc());
		}
	}

	private void OnWorldManagerInitalize(WorldManager worldManager)
	{
	}

	/// <summary>
	/// Invoked once deserialisation has finished; the `as` cast yields null for any other message
	/// type.
	/// </summary>
	private void DeserializeWorldTransformSyncCallback(IHawkMessage data)
	{
		OnClientReceive(data as WorldTransformsSyncMessage);
	}

	/// <summary>
	/// Makes sure the pool holds at least one snapshot before a branch dequeues from it.
	/// </summary>
	private void OnMessageRecieved(HawkConnection sender, int messageid, ArraySegment<byte> data)
	{
		if (worldSyncCache.Count == 0)
		{
			worldSyncCache.Enqueue(new WorldTransformsSyncMessage());
		}

		if (messageid == WobblyNetworkMessages.WORLD_TRANSFORM_SYNC)
		{
			WorldTransformsSyncMessage worldTransformsSyncMessage = worldSyncCache.Dequeue();
			data.DeserializeThread(worldTransformsSyncMessage, deserializeWorldTransformSyncCallback, true);
			return;
		}
		if (messageid == WobblyNetworkMessages.WORLD_TRANSFORM_SYNC_INIT)
		{
			// The client applies the initial state immediately, without using the buffer. It then
			// expects the id after it, so the next stream packet counts as in order.
			if (!networkManager.IsServer())
			{
				WorldTransformsSyncMessage worldTransformsSyncMessage = worldSyncCache.Dequeue();
				networkReader.Replace(data.Array, data.Count);
				worldTransformsSyncMessage.Deserialize(networkReader);
				uniqueid = (ushort)(worldTransformsSyncMessage.uniqueid + 1);
				OnClientSnapshot(worldTransformsSyncMessage, bSkipping: false);
			}
			else if (!sender.Me)
			{
				// The server answers requests from remote connections only; a request from its own
				// connection is ignored.
				SyncInitMovedObjectsSendTarget(sender);
			}
			return;
		}
		if (messageid == WobblyNetworkMessages.WORLD_TRANSFORM_SYNC_SERVER_DATA)
		{
			serverSyncData.Deserialize(data);
			CalculateAmountOfLostFixedUpdates(serverSyncData.serverFPS);
		}
	}

	/// <summary>
	/// Derives sendRateTickAdjusted from how many fixed steps fit into one server frame, using
	/// integer division. Example: fixedDeltaTime 0.02 gives 50 steps per second; with serverFPS 10
	/// that is 5 per frame, so 3 are skipped and the result is 1/4 = 0.25. With serverFPS 30, 50/30
	/// = 1, so the result is 1. A zero or negative FPS leaves the previous value.
	/// </summary>
	private void CalculateAmountOfLostFixedUpdates(int serverFPS)
	{
		if (serverFPS <= 0)
		{
			return;
		}
		int fixedStepsPerServerFrame = (int)(1f / Time.fixedDeltaTime) / serverFPS;
		if (fixedStepsPerServerFrame > 2)
		{
			int skippedTicks = fixedStepsPerServerFrame - 2;
			sendRateTickAdjusted = 1f / (skippedTicks + 1);
		}
		else
		{
			sendRateTickAdjusted = 1f;
		}
	}

	private void ServerSendWorldBuffer()
	{
		if (!networkManager.IsServer())
		{
			return;
		}
		// If the pool is too small, waits up to 100 ms for a serialisation callback to return a
		// message (Monitor.Pulse in SendTransformSyncMessagesAll). The wait releases the lock
		// meanwhile.
		lock (waitTillCachedMessageLock)
		{
			if (activeCachedMessagesMinRequired > cachedMessageQueue.Count)
			{
				Debug.LogWarning($"{GetType().Name} Cached message is empty this shouldn't happen, waiting on thread");
				Monitor.Wait(waitTillCachedMessageLock, 100);
			}
		}
		// Re-checks after the wait; if the pool is still short, this tick sends nothing and the
		// cursors stay where they are.
		if (activeCachedMessagesMinRequired <= cachedMessageQueue.Count)
		{
			SyncMovedObjects();
		}
	}

	/// <summary>
	/// Clears the four parallel lists, then scans in priority order. Each scan stops at 40
	/// messages, so lower-priority lists only get whatever room is left.
	/// </summary>
	private void SyncMovedObjects()
	{
		onServerPreSync?.Invoke();
		syncCount = 0;
		iteratorCount = highPriorityTransformsSyncs.Count + mediumPriorityTransformsSyncs.Count + lowPriorityTransformsSyncs.Count;
		newMessages.Clear();
		previousMessages.Clear();
		currentMessages.Clear();
		optimizedPhysicsMessages.Clear();
		SyncMovedObjects(highPriorityTransformsSyncs, ref transformSyncIndex_HI);
		SyncMovedObjects(mediumPriorityTransformsSyncs, ref transformSyncIndex_MID);
		SyncMovedObjects(lowPriorityTransformsSyncs, ref transformSyncIndex_LOW);

		SendAndApply();
	}

	/// <summary>
	/// These four lists are parallel: index j in each refers to the same object's new, previous,
	/// current and optimised messages.
	/// </summary>
	private HawkMessageList<TransformsSyncMessage> newMessages = new HawkMessageList<TransformsSyncMessage>(100);

	private HawkMessageList<TransformsSyncMessage> previousMessages = new HawkMessageList<TransformsSyncMessage>(100);

	private HawkMessageList<TransformsSyncMessage> currentMessages = new HawkMessageList<TransformsSyncMessage>(100);

	private HawkMessageList<TransformsSyncMessage> optimizedPhysicsMessages = new HawkMessageList<TransformsSyncMessage>(100);

	/// <summary>
	/// Visits up to count entries starting at the cursor, wrapping to 0. Once 100 entries have been
	/// checked, bCheckedEnough becomes true and nextStartIndex stays at that entry. Example: count
	/// 250, cursor 0, nothing changed → the 101st entry (index 100) freezes the index, the
	/// remaining entries are checked with true, and the cursor is set back to 100. Breaking at 40
	/// messages skips the increment, so the entry that filled the packet is checked first on the
	/// next send.
	/// </summary>
	private void SyncMovedObjects(List<HawkTransformSyncNonUnity> hawkTransforms, ref int transformSyncIndex)
	{
		if (newMessages.Count >= MaxTransformSendInSinglePacket)
		{
			return;
		}
		int checkedCount = 0;
		int count = hawkTransforms.Count;
		int nextStartIndex = -1;
		bool bCheckedEnough = false;
		for (int i = 0; i < count; i++)
		{
			if (transformSyncIndex >= count)
			{
				transformSyncIndex = 0;
			}
			HawkTransformSyncNonUnity hawkTransformSyncNonUnity = hawkTransforms[transformSyncIndex];
			HawkTransformSync transformSync = hawkTransformSyncNonUnity.transformSync;
			if (!bCheckedEnough)
			{
				bCheckedEnough = checkedCount >= MaxTransformSyncCheckPerFrameLocal;
				nextStartIndex = transformSyncIndex;
			}
			if (!hawkTransformSyncNonUnity.bDontSync && !hawkTransformSyncNonUnity.bDestroyed && transformSync.HasChangedSinceLastUpdate(bCheckedEnough))
			{
				newMessages.Add(transformSync.GetNewMessage());
				previousMessages.Add(transformSync.GetPreviousMessage());
				currentMessages.Add(transformSync.GetCurrentMessage());
				optimizedPhysicsMessages.Add(transformSync.GetOptimizedPhysicsMessage());
			}
			checkedCount++;
			if (newMessages.Count >= MaxTransformSendInSinglePacket)
			{
				break;
			}
			transformSyncIndex++;
		}
		if (bCheckedEnough)
		{
			transformSyncIndex = nextStartIndex;
		}
	}

	/// <summary>
	/// Sends one packet per sub-step, with t = (i+1)/N blending previous into new. With N = 1, t is
	/// 1, so current equals new. Sub-step 1 sends the optimised list instead of the current one.
	/// </summary>
	private void SendAndApply()
	{
		for (int i = 0; i < activeCachedMessagesMinRequired; i++)
		{
			syncCount = 0;
			float t = (float)(i + 1) / (float)activeCachedMessagesMinRequired;
			for (int j = 0; j < previousMessages.Count; j++)
			{
				TransformsSyncMessage newMessage = newMessages[j];
				TransformsSyncMessage previousMessage = previousMessages[j];
				TransformsSyncMessage currentMessage = currentMessages[j];
				TransformsSyncMessage optimizedMessage = optimizedPhysicsMessages[j];
				for (int k = 0; k < previousMessage.transformsMessages.Count; k++)
				{
					TransformMessage newTransform = newMessage.transformsMessages[k];
					TransformMessage previousTransform = previousMessage.transformsMessages[k];
					TransformMessage currentTransform = currentMessage.transformsMessages[k];
					TransformMessage optimizedTransform = currentMessage.transformsMessages[k];
					currentTransform.position = Vector3.Lerp(previousTransform.position, newTransform.position, t);
					currentTransform.rotation = Quaternion.Slerp(previousTransform.rotation, newTransform.rotation, t);
					currentTransform.scale = Vector3.Lerp(previousTransform.scale, newTransform.scale, t);
					newMessage.transformsMessages[k] = newTransform;
					previousMessage.transformsMessages[k] = previousTransform;
					currentMessage.transformsMessages[k] = currentTransform;
					if (i == 1)
					{
						optimizedTransform.position = currentTransform.position;
						optimizedTransform.rotation = currentTransform.rotation;
						optimizedTransform.scale = currentTransform.scale;
						optimizedMessage.transformsMessages[k] = optimizedTransform;
					}
				}
			}
			// Takes the current id and then advances it; after 65535 it wraps to 0.
			ushort sequenceId = uniqueid++;
			WorldTransformsSyncMessage pooledMessage;
			lock (waitTillCachedMessageLock)
			{
				// Locked because serialisation callbacks return messages to this queue under the
				// same lock.
				pooledMessage = cachedMessageQueue.Dequeue();
			}
			if (i != 1)
			{
				SendTransformSyncMessagesAll(currentMessages, sequenceId, pooledMessage, activeCachedMessagesMinRequired == 1);
			}
			else
			{
				SendTransformSyncMessagesAll(optimizedPhysicsMessages, sequenceId, pooledMessage, bAsync: true);
			}
		}
		// The sent end state becomes the new "previous", so the next packet interpolates from what
		// was last broadcast.
		for (int l = 0; l < previousMessages.Count; l++)
		{
			TransformsSyncMessage newMessage = newMessages[l];
			TransformsSyncMessage previousMessage = previousMessages[l];
			TransformsSyncMessage currentMessage = currentMessages[l];
			for (int m = 0; m < previousMessage.transformsMessages.Count; m++)
			{
				TransformMessage newTransform = newMessage.transformsMessages[m];
				TransformMessage previousTransform = previousMessage.transformsMessages[m];
				TransformMessage currentTransform = currentMessage.transformsMessages[m];
				previousTransform.position = newTransform.position;
				previousTransform.rotation = newTransform.rotation;
				previousTransform.scale = newTransform.scale;
				newMessage.transformsMessages[m] = newTransform;
				previousMessage.transformsMessages[m] = previousTransform;
				currentMessage.transformsMessages[m] = currentTransform;
			}
		}
	}

	/// <summary>
	/// Collects every live object whose state has changed since startup. Whenever 40 are gathered,
	/// it sends them to the target and clears the list; any remainder stays in the shared list for
	/// the next priority list. Every chunk carries the same uniqueid, which is not advanced.
	/// </summary>
	private void SyncMovedObjectsSinceStart(HawkConnection target, ushort uniqueid, List<HawkTransformSyncNonUnity> hawkTransforms, HawkMessageList<TransformsSyncMessage> message)
	{
		for (int i = 0; i < hawkTransforms.Count; i++)
		{
			if (hawkTransforms[i].bDestroyed)
			{
				continue;
			}
			HawkTransformSync transformSync = hawkTransforms[i].transformSync;
			if (transformSync.HasChangedSinceStartup())
			{
				message.Add(transformSync.GetCurrentMessage());
			}
			if (message.Count >= MaxTransformSendInSinglePacket)
			{
				SendTransformSyncMessagesTarget(target, message, uniqueid);
				message.Clear();
			}
		}
	}

	private HawkMessageList<TransformsSyncMessage> sendToTargetMessages = new HawkMessageList<TransformsSyncMessage>(100);

	/// <summary>
	/// Clears the shared list first; the final call flushes the remainder, and sends nothing if the
	/// remainder is empty.
	/// </summary>
	private void SyncInitMovedObjectsSendTarget(HawkConnection player)
	{
		sendToTargetMessages.Clear();
		SyncMovedObjectsSinceStart(player, uniqueid, highPriorityTransformsSyncs, sendToTargetMessages);
		SyncMovedObjectsSinceStart(player, uniqueid, mediumPriorityTransformsSyncs, sendToTargetMessages);
		SyncMovedObjectsSinceStart(player, uniqueid, lowPriorityTransformsSyncs, sendToTargetMessages);
		SendTransformSyncMessagesTarget(player, sendToTargetMessages, uniqueid);
	}

	/// <summary>
	/// Copies the message references into the pooled message. In async mode, the message is
	/// returned to the pool and the waiting sender is pulsed in the callback, after serialisation,
	/// and the bytes are sent there. Otherwise serialisation, pooling and sending happen inline. An
	/// empty serialisation is not sent.
	/// </summary>
	private void SendTransformSyncMessagesAll(HawkMessageList<TransformsSyncMessage> transformMessages, ushort uniqueid, WorldTransformsSyncMessage message, bool bAsync)
	{
		WorldTransformsSyncMessage localMessage = message;
		localMessage.transformMessages.Clear();
		localMessage.transformMessages.AddRange(transformMessages);
		localMessage.uniqueid = uniqueid;
		syncCount += localMessage.transformMessages.Count;

		if (bAsync)
		{
			localMessage.SerializeThread(delegate(ArraySegment<byte> bytesAsync)
			{
				lock (waitTillCachedMessageLock)
				{
					cachedMessageQueue.Enqueue(localMessage);
					Monitor.Pulse(waitTillCachedMessageLock);
				}

				if (networkManager.IsServer())
				{
					serverSentBytes = bytesAsync.Count;
					if (bytesAsync.Count > 0)
					{
						networkManager.HawkSendMessageOthers(HawkDeliveryMethod.Unreliable, WobblyNetworkMessages.WORLD_TRANSFORM_SYNC, bytesAsync, bQueuePacket: false);
					}
				}
			}, bMainThreadAfterSerialize: true);
			return;
		}
		ArraySegment<byte> data = localMessage.SerializeNonAlloc();
		lock (waitTillCachedMessageLock)
		{
			cachedMessageQueue.Enqueue(localMessage);
		}
		serverSentBytes = data.Count;
		if (data.Count > 0)
		{
			networkManager.HawkSendMessageOthers(HawkDeliveryMethod.Unreliable, WobblyNetworkMessages.WORLD_TRANSFORM_SYNC, data, bQueuePacket: false);
		}
	}

	/// <summary>
	/// Allocates a fresh message instead of using the pool, and sends it reliably to the one
	/// requesting connection under the init message id.
	/// </summary>
	private void SendTransformSyncMessagesTarget(HawkConnection target, HawkMessageList<TransformsSyncMessage> transformMessages, ushort uniqueid)
	{
		if (transformMessages.Count <= 0)
		{
			return;
		}
		WorldTransformsSyncMessage worldTransformsSyncMessage = new WorldTransformsSyncMessage();
		worldTransformsSyncMessage.transformMessages.Clear();
		worldTransformsSyncMessage.transformMessages.AddRange(transformMessages);
		worldTransformsSyncMessage.uniqueid = uniqueid;
		ArraySegment<byte> data = worldTransformsSyncMessage.SerializeNonAlloc();
		if (data.Count > 0)
		{
			networkManager.HawkSendMessage(HawkDeliveryMethod.Reliable, WobblyNetworkMessages.WORLD_TRANSFORM_SYNC_INIT, data, new HawkConnection[1] { target });
		}
	}

	/// <summary>
	/// The request carries no payload; the server recognises it by its message id alone.
	/// </summary>
	private void ClientRequestWorldInit()
	{
		if (networkManager && !networkManager.IsServer())
		{
			networkManager.HawkSendMessageServer(HawkDeliveryMethod.Reliable, WobblyNetworkMessages.WORLD_TRANSFORM_SYNC_INIT, default(ArraySegment<byte>));
		}
	}

	/// <summary>
	/// Orders packets by sequence id. A gap of 0 is enqueued directly. A gap of 1–10 rebuilds the
	/// missing snapshots before enqueueing. A larger gap flushes the buffer back to the pool and
	/// restarts from this packet. A late packet is inserted into the buffer, and if the insert
	/// fails while more than 10 behind, the expected id resynchronises. Example: expected 5,
	/// received 8, last buffered id 4 → snapshots 5,6,7 at lerp 1/4, 2/4 and 3/4, then 8; the next
	/// expected id is 9.
	/// </summary>
	private void OnClientReceive(WorldTransformsSyncMessage nextSnapshot)
	{
		if (networkManager.IsServer())
		{
			return;
		}
		ushort expectedId = uniqueid;
		ushort receivedId = nextSnapshot.uniqueid;
		packetsRecieved++;
		long gap = receivedId - expectedId;
		predictedCount = 0;
		if (gap >= 0)
		{
			packetsLostSec += (ushort)gap;
			if (gap > MaxReconstructPackets)
			{
				for (int bufferedCount = interpolationBuffer.Count, i = 0; i < bufferedCount; i++)
				{
					worldSyncCache.Enqueue(interpolationBuffer.Dequeue());
				}
				uniqueid = (ushort)(receivedId + 1);
				interpolationBuffer.ClearBuffer();
				interpolationBuffer.Enqueue(nextSnapshot);
				return;
			}
		}
		else
		{
			if (!interpolationBuffer.Insert(nextSnapshot) && gap < -10)
			{
				uniqueid = (ushort)(receivedId + 1);
			}
			return;
		}
		uniqueid = (ushort)(receivedId + 1);
		if (receivedId == expectedId)
		{
			interpolationBuffer.Enqueue(nextSnapshot);
			clientLastEnqueuedMessage = nextSnapshot;
		}
		else if (gap > 0 && receivedId > expectedId)
		{
			WorldTransformsSyncMessage lastSnapshot = ((interpolationBuffer.Count > 0) ? interpolationBuffer.PeekEnd() : clientLastEnqueuedMessage);
			if (lastSnapshot != null)
			{
				for (uint lostOffset = 1u; lostOffset <= gap; lostOffset++)
				{
					float packetLossLerp = (float)lostOffset / ((float)gap + 1f);
					WorldTransformsSyncMessage rebuiltSnapshot = RecreateLostSnapshot(lastSnapshot, nextSnapshot, packetLossLerp, (ushort)(lastSnapshot.uniqueid + lostOffset));
					interpolationBuffer.Enqueue(rebuiltSnapshot);
				}
			}
			interpolationBuffer.Enqueue(nextSnapshot);
			clientLastEnqueuedMessage = nextSnapshot;
		}
	}

	/// <summary>
	/// Builds a pooled snapshot for each object in the next snapshot whose id also appears in the
	/// previous one, found by linear search. Objects missing from the previous snapshot are left
	/// out of the rebuilt one.
	/// </summary>
	private WorldTransformsSyncMessage RecreateLostSnapshot(WorldTransformsSyncMessage previousSnapshot, WorldTransformsSyncMessage nextSnapshot, float packetLossLerp, ushort uniqueid)
	{
		if (worldSyncCache.Count == 0)
		{
			worldSyncCache.Enqueue(new WorldTransformsSyncMessage());
		}
		WorldTransformsSyncMessage worldTransformsSyncMessage = worldSyncCache.Dequeue();
		worldTransformsSyncMessage.transformMessages.Clear();
		worldTransformsSyncMessage.uniqueid = uniqueid;
		for (int i = 0; i < nextSnapshot.transformMessages.Count; i++)
		{
			TransformsSyncMessage nextMessage = nextSnapshot.transformMessages[i];
			TransformsSyncMessage previousMessage = null;
			for (int j = 0; j < previousSnapshot.transformMessages.Count; j++)
			{
				if (previousSnapshot.transformMessages[j].networkObjectid == nextMessage.networkObjectid)
				{
					previousMessage = previousSnapshot.transformMessages[j];
					break;
				}
			}
			if (previousMessage != null)
			{
				worldTransformsSyncMessage.transformMessages.Add(ReconstructLostSnapshot(previousMessage, nextMessage, packetLossLerp));
			}
		}
		return worldTransformsSyncMessage;
	}

	/// <summary>
	/// Blends each transform using unclamped lerp and slerp, so amounts above 1 extrapolate: at 2,
	/// position = cur + (cur − prev). Only components flagged in the newer message are filled; the
	/// others stay default. If the two messages hold different numbers of transforms, the result
	/// has the object id but no transforms.
	/// </summary>
	public TransformsSyncMessage ReconstructLostSnapshot(TransformsSyncMessage lastEnqueueSnapshot, TransformsSyncMessage newSnapshot, float packetLossLerp)
	{
		TransformMessage ReconstructLerpSnap(TransformMessage previousMessage, TransformMessage currentMessage, float lerpAmount)
		{
			TransformMessage result = default(TransformMessage);
			result.bSyncPosition = currentMessage.bSyncPosition;
			result.bSyncRotation = currentMessage.bSyncRotation;
			result.bSyncScale = currentMessage.bSyncScale;
			if (currentMessage.bSyncPosition)
			{
				result.position = Vector3.LerpUnclamped(previousMessage.position, currentMessage.position, lerpAmount);
			}
			if (currentMessage.bSyncRotation)
			{
				result.rotation = Quaternion.SlerpUnclamped(previousMessage.rotation, currentMessage.rotation, lerpAmount);
			}
			if (currentMessage.bSyncScale)
			{
				result.scale = Vector3.LerpUnclamped(previousMessage.scale, currentMessage.scale, lerpAmount);
			}
			return result;
		}
		TransformsSyncMessage transformsSyncMessage = new TransformsSyncMessage();
		transformsSyncMessage.networkObjectid = newSnapshot.networkObjectid;
		if (lastEnqueueSnapshot.transformsMessages.Count == newSnapshot.transformsMessages.Count)
		{
			for (int i = 0; i < newSnapshot.transformsMessages.Count; i++)
			{
				transformsSyncMessage.transformsMessages.Add(ReconstructLerpSnap(lastEnqueueSnapshot.transformsMessages[i], newSnapshot.transformsMessages[i], packetLossLerp));
			}
		}
		return transformsSyncMessage;
	}

	/// <summary>
	/// When the buffer is empty, predicts up to 3 snapshots in a row, provided two applied
	/// snapshots exist with increasing ids. Each prediction extends the last motion by one step
	/// with id last+1, and the expected id moves past it, so the real packet with that id arrives
	/// later and takes the Insert path.
	/// </summary>
	private bool OnBufferEmptyFunc()
	{
		if (interpolationBuffer.Count == 0 && predictedCount < MaxPredicted && clientLastSnapMessage != null && clientLastSnapMessagePrevious != null && clientLastSnapMessagePrevious.uniqueid < clientLastSnapMessage.uniqueid)
		{
			predictedCount++;
			WorldTransformsSyncMessage worldTransformsSyncMessage = RecreateLostSnapshot(clientLastSnapMessagePrevious, clientLastSnapMessage, 2f, (ushort)(clientLastSnapMessage.uniqueid + 1));
			uniqueid = (ushort)(worldTransformsSyncMessage.uniqueid + 1);
			interpolationBuffer.Enqueue(worldTransformsSyncMessage);
			return true;
		}
		return false;
	}

	/// <summary>
	/// Applies each entry to the HawkTransformSync on its network object, skipping ids that cannot
	/// be resolved. The snapshot then goes back to worldSyncCache and becomes the latest reference
	/// for extrapolation.
	/// </summary>
	private void OnClientSnapshot(WorldTransformsSyncMessage worldSnapshot, bool bSkipping)
	{
		float lastFixedDeltaTimeTick = interpolationBuffer.GetLastFixedDeltaTimeTick();
		foreach (TransformsSyncMessage transformsMessage in worldSnapshot.transformMessages)
		{
			HawkNetworkObject hawkNetworkObject = networkManager.FindNetworkObject(transformsMessage.networkObjectid);
			if (hawkNetworkObject != null)
			{
				HawkNetworkBehaviour networkBehaviour = hawkNetworkObject.GetNetworkBehaviour();
				if (networkBehaviour != null)
				{
					HawkTransformSync transformSync = networkBehaviour.GetComponent<HawkTransformSync>();
					if (transformSync)
					{
						transformSync.OnSnapshot(transformsMessage, lastFixedDeltaTimeTick, bSkipping);
					}
				}
			}
		}
		worldSyncCache.Enqueue(worldSnapshot);

		clientLastSnapMessagePrevious = clientLastSnapMessage;
		clientLastSnapMessage = worldSnapshot;
	}

	/// <summary>
	/// Logs, at error level, the objects collected by the most recent server scan, with "NULL" for
	/// ids that do not resolve.
	/// </summary>
	public void LogAllSyncedObjects()
	{
		if (newMessages == null)
		{
			return;
		}
		foreach (TransformsSyncMessage newMessage in newMessages)
		{
			HawkNetworkBehaviour hawkNetworkBehaviour = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(newMessage.networkObjectid);
			string objectName = hawkNetworkBehaviour ? hawkNetworkBehaviour.gameObject.name : "NULL";
			Debug.LogError("Synced: " + objectName, hawkNetworkBehaviour);
		}
	}

	/// <summary>
	/// Total number of registered entries counted at the start of the last server scan.
	/// </summary>
	public int GetIteratorCount()
	{
		return iteratorCount;
	}

	/// <summary>
	/// Number of object messages in the last packet sent by SendAndApply.
	/// </summary>
	public int GetSyncCount()
	{
		return syncCount;
	}

	public float GetSendRateTickAdjusted()
	{
		return sendRateTickAdjusted;
	}

	public int GetServerSentBytes()
	{
		return serverSentBytes;
	}

	public InterpolationBuffer<WorldTransformsSyncMessage> GetInterpolationBuffer()
	{
		return interpolationBuffer;
	}

	/// <summary>
	/// The server's next outgoing id, or the client's next expected id.
	/// </summary>
	public int GetUniqueID()
	{
		return uniqueid;
	}

	private void OnDrawGizmos()
	{
	}
}
