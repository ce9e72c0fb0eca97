/*
 * Turns scene objects into grabbable haunt targets and mirrors, from server to clients, which
 * targets sit in vehicle seats. On a scene change, Prepare clears all shared state, scans the
 * scene and queues candidate objects, then marks up to eight queued objects per call with a
 * MoonHauntTarget key and configured SpecialObjectAttributes. Seat enter and exit events, hooked
 * by Initialize, record occupied seats on the server and flag changes. Synchronize sends a
 * Snapshot of seat ids and target keys from the server when flagged or every five seconds, and on
 * clients applies the latest one through reflection. Clear and Shutdown reset everything.
 */
using RoR2;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace MoonsHaunted
{
    internal static class MoonTargets
    {
        /// <summary>
        /// Message id shared by the server send and the client handler; both sides must use the
        /// same value.
        /// </summary>
        private const short SnapshotMessage=28713;
        /// <summary>
        /// Maps each target key to its object, where a key is either "net:" plus the net id or a
        /// scene path from MakeKey; clients look up snapshot keys here first.
        /// </summary>
        private static readonly Dictionary<string,GameObject> targets=new Dictionary<string,GameObject>();
        private static readonly HashSet<NetworkClient> registeredClients=new HashSet<NetworkClient>();
        /// <summary>
        /// Client-side record of seats whose passenger this class set, mapped to that passenger, so
        /// they can be released when a later snapshot omits the seat.
        /// </summary>
        private static readonly Dictionary<VehicleSeat,GameObject> mirroredPassengers=new Dictionary<VehicleSeat,GameObject>();
        /// <summary>
        /// Server-side record of seats holding a marked target, filled by enter events and pruned
        /// in Synchronize.
        /// </summary>
        private static readonly Dictionary<VehicleSeat,MoonHauntTarget> occupiedSeats=new Dictionary<VehicleSeat,MoonHauntTarget>();
        /// <summary>
        /// Objects waiting for Prepare; queuedIds holds their instance ids so an object is queued
        /// only once until it is dequeued.
        /// </summary>
        private static readonly Queue<GameObject> queuedTargets=new Queue<GameObject>();
        private static readonly HashSet<int> queuedIds=new HashSet<int>();
        /// <summary>
        /// Reused list of seats to remove after iterating a dictionary, since removing entries
        /// during foreach would throw.
        /// </summary>
        private static readonly List<VehicleSeat> seatScratch=new List<VehicleSeat>();
        /// <summary>
        /// Seats confirmed by the snapshot currently being applied; mirrored seats outside this set
        /// are released.
        /// </summary>
        private static readonly HashSet<VehicleSeat> activeMirrors=new HashSet<VehicleSeat>();
        /// <summary>
        /// Looked up with non-public binding so the call works whatever the method's visibility.
        /// </summary>
        private static readonly MethodInfo SetPassenger=
            typeof(VehicleSeat).GetMethod("SetPassenger",BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic);
        /// <summary>
        /// Every instance field of SpecialObjectAttributes, used to fill null List&lt;&gt; fields
        /// on components added at runtime.
        /// </summary>
        private static readonly FieldInfo[] AttributeFields=
            typeof(SpecialObjectAttributes).GetFields(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic);
        /// <summary>
        /// Newest snapshot received on a client, kept until all of its entries resolve.
        /// </summary>
        private static Snapshot pending;
        private static string currentScene;
        private static bool initialized;
        private static bool dirty;
        /// <summary>
        /// Unscaled time after which the server resends even when nothing changed.
        /// </summary>
        private static float nextHeartbeat;

        internal static void Initialize()
        {
            // Keeps the global seat handlers from being subscribed twice.
            if(initialized)
            {
                return;
            }

            initialized=true;
            VehicleSeat.onPassengerEnterGlobal+=PassengerEnter;
            VehicleSeat.onPassengerExitGlobal+=PassengerExit;
        }

        private static void PassengerEnter(VehicleSeat seat,GameObject passenger)
        {
            // Only the server tracks seating, and only while a scene is prepared.
            if(!NetworkServer.active||currentScene==null||!seat||!passenger)
            {
                return;
            }

            MoonHauntTarget marker=passenger.GetComponent<MoonHauntTarget>();
            if(!marker)
            {
                return;
            }

            // The passenger may have gained a net id after its key was made, so the key is
            // upgraded before the seat is recorded.
            RefreshKey(marker);
            occupiedSeats[seat]=marker;
            dirty=true;
        }

        private static void PassengerExit(VehicleSeat seat,GameObject passenger)
        {
            // Only seats that held a marked target affect the snapshot.
            if(occupiedSeats.Remove(seat))
            {
                dirty=true;
            }
        }

        internal static void QueueTarget(GameObject target)
        {
            // Skips destroyed objects, objects outside the prepared scene, and objects already
            // marked.
            if(!target||currentScene==null||target.scene.name!=currentScene||target.GetComponent<MoonHauntTarget>())
            {
                return;
            }

            // The instance id dedupes objects found through several behaviours, such as a holdout
            // zone that is also interactable.
            if(queuedIds.Add(target.GetInstanceID()))
            {
                queuedTargets.Enqueue(target);
            }
        }

        internal static int Prepare()
        {
            string sceneName=SceneCatalog.GetSceneDefForCurrentScene().cachedName;
            // A new scene name resets everything and rescans; for the same scene the call goes
            // straight to draining the queue.
            if(currentScene!=sceneName)
            {
                Clear();
                currentScene=sceneName;
                dirty=true;
                // Includes inactive objects; the scene-name check drops objects belonging to other
                // loaded scenes.
                foreach(MonoBehaviour behaviour in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>(true))
                {
                    if(!behaviour||behaviour.gameObject.scene.name!=sceneName)
                    {
                        continue;
                    }

                    if(behaviour is IInteractable||behaviour is HoldoutZoneController||behaviour is SpecialObjectAttributes||
                       behaviour is JumpVolume||behaviour is SceneExitController||behaviour is EscapeSequenceExtractionZone)
                    {
                        QueueTarget(behaviour.gameObject);
                    }
                }
            }

            int count=0;
            // Each call handles at most eight dequeued entries, skipped ones included, so a large
            // scene spreads the work over several calls. The count covers only newly marked
            // objects. Example: twenty queued objects take three calls, handling 8, 8 and 4.
            for(int processed=0;processed<8&&queuedTargets.Count>0;processed++)
            {
                GameObject raw=queuedTargets.Dequeue();
                // A destroyed object is dropped without any further checks.
                if(!raw)
                {
                    continue;
                }

                queuedIds.Remove(raw.GetInstanceID());
                // Anything under a character body or a projectile is never marked.
                if(raw.scene.name!=sceneName||raw.GetComponentInParent<CharacterBody>()||
                   raw.GetComponentInParent<RoR2.Projectile.ProjectileController>())
                {
                    continue;
                }

                // Plain vehicle seats are excluded, but seats that are also extraction or holdout
                // zones are kept.
                if(raw.GetComponent<VehicleSeat>()&&!raw.GetComponent<EscapeSequenceExtractionZone>()&&
                   !raw.GetComponent<HoldoutZoneController>())
                {
                    continue;
                }

                // Marks the networked root when it is in the same scene, so the marker sits on the
                // object clients can find by net id; otherwise the object itself is used.
                NetworkIdentity identity=raw.GetComponentInParent<NetworkIdentity>();
                GameObject instance=identity&&identity.gameObject.scene.name==sceneName?identity.gameObject:raw;
                if(instance.GetComponent<CharacterBody>()||instance.GetComponent<RoR2.Projectile.ProjectileController>())
                {
                    continue;
                }

                // A root already marked through another child only gets its key refreshed and is
                // not counted.
                MoonHauntTarget marker=instance.GetComponent<MoonHauntTarget>();
                if(marker)
                {
                    RefreshKey(marker);
                    continue;
                }

                marker=instance.AddComponent<MoonHauntTarget>();
                // The key uses the net id if the object is spawned, and a scene path otherwise.
                marker.key=MakeKey(instance.transform);
                targets[marker.key]=instance;

                SpecialObjectAttributes attributes=instance.GetComponent<SpecialObjectAttributes>();
                bool createdAttributes=!attributes;
                if(createdAttributes)
                {
                    attributes=instance.AddComponent<SpecialObjectAttributes>();
                }

                // A component added at runtime may have null list fields; each null List<> gets an
                // empty instance so the AddRange calls below and other readers do not hit null.
                foreach(FieldInfo field in AttributeFields)
                {
                    if(field.FieldType.IsGenericType&&field.FieldType.GetGenericTypeDefinition()==typeof(List<>)&&
                       field.GetValue(attributes)==null)
                    {
                        field.SetValue(attributes,Activator.CreateInstance(field.FieldType));
                    }
                }

                // Every target is forced grabbable, unlocked and enabled, even when it already had
                // attributes.
                attributes.grabbable=true;
                attributes.locked=false;
                attributes.enabled=true;
                // Only components created here are filled in; existing attributes keep their own
                // lists, durability and name.
                if(createdAttributes)
                {
                    attributes.renderersToDisable.AddRange(instance.GetComponentsInChildren<Renderer>(true));
                    // A set, so a GameObject carrying several colliders is listed only once.
                    HashSet<GameObject> colliders=new HashSet<GameObject>();
                    foreach(Collider collider in instance.GetComponentsInChildren<Collider>(true))
                    {
                        colliders.Add(collider.gameObject);
                    }
                    attributes.collisionToDisable.AddRange(colliders);

                    // Interaction and holdout behaviours are disabled along with the object; the
                    // marker and the attributes themselves are excluded.
                    foreach(MonoBehaviour behaviour in instance.GetComponents<MonoBehaviour>())
                    {
                        if(behaviour&&behaviour!=marker&&behaviour!=attributes&&
                           (behaviour is IInteractable||behaviour is HoldoutZoneController))
                        {
                            attributes.behavioursToDisable.Add(behaviour);
                        }
                    }

                    attributes.maxDurability=20;
                    attributes.bestName=instance.name;
                }

                count++;
            }

            return count;
        }

        private static void RefreshKey(MoonHauntTarget marker)
        {
            // Upgrades a path key to a net key once the object has a nonzero net id, moving its
            // entry in targets. With no id, or when the key is already current, nothing changes.
            NetworkIdentity identity=marker.GetComponent<NetworkIdentity>();
            if(!identity||identity.netId.Value==0)
            {
                return;
            }

            string key="net:"+identity.netId.Value;
            if(key==marker.key)
            {
                return;
            }

            if(marker.key!=null)
            {
                targets.Remove(marker.key);
            }

            marker.key=key;
            targets[key]=marker.gameObject;
        }

        private static string MakeKey(Transform target)
        {
            NetworkIdentity identity=target.GetComponent<NetworkIdentity>();
            if(identity&&identity.netId.Value!=0)
            {
                return "net:"+identity.netId.Value;
            }

            // Walks from the target up to its root, recording each level as an escaped name plus a
            // count of earlier same-named siblings, then reverses the list. Example: the second
            // child named Door under root Base gives "scene:" + scene + "/Base#0/Door#1". Escaping
            // keeps a "/" or "#" inside a name from clashing with the separators.
            List<string> names=new List<string>();
            for(Transform current=target;current;current=current.parent)
            {
                int ordinal=0;
                if(current.parent)
                {
                    for(int i=0;i<current.GetSiblingIndex();i++)
                    {
                        if(current.parent.GetChild(i).name==current.name)
                        {
                            ordinal++;
                        }
                    }
                }
                else
                {
                    // For a root, counts the earlier scene roots with the same name, stopping at
                    // the object itself.
                    foreach(GameObject root in current.gameObject.scene.GetRootGameObjects())
                    {
                        if(root==current.gameObject)
                        {
                            break;
                        }
                        if(root.name==current.name)
                        {
                            ordinal++;
                        }
                    }
                }
                names.Add(Uri.EscapeDataString(current.name)+"#"+ordinal);
            }
            names.Reverse();
            return "scene:"+target.gameObject.scene.name+"/"+string.Join("/",names);
        }

        private static void RegisterClients()
        {
            // Each client gets the handler once; clients created later are picked up on the next
            // Synchronize.
            foreach(NetworkClient client in NetworkClient.allClients)
            {
                if(client!=null&&registeredClients.Add(client))
                {
                    client.RegisterHandler(SnapshotMessage,OnMessage);
                }
            }
        }

        private static void OnMessage(NetworkMessage message)
        {
            // A host is both server and client and ignores the snapshots it sends itself; each
            // received snapshot replaces any that has not yet been applied.
            if(!NetworkServer.active)
            {
                pending=message.ReadMessage<Snapshot>();
            }
        }

        internal static void Synchronize()
        {
            RegisterClients();
            if(NetworkServer.active)
            {
                // Sends when something changed or the five-second heartbeat has expired, so
                // clients that missed a send catch up.
                if(!dirty&&Time.unscaledTime<nextHeartbeat)
                {
                    return;
                }

                Snapshot outgoing=new Snapshot{scene=currentScene};
                seatScratch.Clear();
                foreach(KeyValuePair<VehicleSeat,MoonHauntTarget> pair in occupiedSeats)
                {
                    VehicleSeat seat=pair.Key;
                    MoonHauntTarget marker=pair.Value;
                    // Seats that are gone, lost their marker, or now hold a different passenger
                    // are collected for removal.
                    if(!seat||!marker||!seat.currentPassengerTransform||seat.currentPassengerTransform!=marker.transform)
                    {
                        seatScratch.Add(seat);
                        continue;
                    }

                    // A seat without a net id can't be named to clients, so it stays tracked but
                    // is left out until it has one.
                    if(seat.netId.Value==0)
                    {
                        continue;
                    }

                    RefreshKey(marker);
                    outgoing.seats.Add(seat.netId);
                    outgoing.keys.Add(marker.key);
                }

                foreach(VehicleSeat stale in seatScratch)
                {
                    occupiedSeats.Remove(stale);
                }

                NetworkServer.SendToAll(SnapshotMessage,outgoing);
                dirty=false;
                nextHeartbeat=Time.unscaledTime+5f;
            }
            else if(pending!=null&&pending.scene==currentScene)
            {
                // A client applies a snapshot only for the scene it has prepared; a snapshot for
                // another scene waits until a newer one replaces it.
                activeMirrors.Clear();
                bool unresolved=false;
                for(int i=0;i<pending.seats.Count;i++)
                {
                    GameObject seatObject=ClientScene.FindLocalObject(pending.seats[i]);
                    GameObject target;
                    // Resolves a key through the local targets map first, then falls back to a net
                    // id lookup for "net:" keys.
                    if(!targets.TryGetValue(pending.keys[i],out target)&&pending.keys[i].StartsWith("net:",StringComparison.Ordinal)&&
                       uint.TryParse(pending.keys[i].Substring(4),out uint netId))
                    {
                        target=ClientScene.FindLocalObject(new NetworkInstanceId(netId));
                    }
                    // A missing seat or unmarked target may not have spawned or been prepared yet,
                    // so the snapshot is kept and retried on the next call.
                    if(!seatObject||!target||!target.GetComponent<MoonHauntTarget>())
                    {
                        unresolved=true;
                        continue;
                    }

                    VehicleSeat seat=seatObject.GetComponent<VehicleSeat>();
                    if(!seat)
                    {
                        continue;
                    }

                    // The passenger is set only when it differs, so reapplying the same snapshot
                    // does not reseat it.
                    if(seat.currentPassengerTransform!=target.transform)
                    {
                        SetPassenger.Invoke(seat,new object[]{target});
                    }
                    mirroredPassengers[seat]=target;
                    activeMirrors.Add(seat);
                }

                seatScratch.Clear();
                // Mirrors that this snapshot did not confirm, or whose seat was destroyed, are
                // released.
                foreach(KeyValuePair<VehicleSeat,GameObject> pair in mirroredPassengers)
                {
                    if(!pair.Key||!activeMirrors.Contains(pair.Key))
                    {
                        seatScratch.Add(pair.Key);
                    }
                }
                foreach(VehicleSeat seat in seatScratch)
                {
                    // Clears the passenger only if the seat still holds the object set here,
                    // leaving other occupants alone.
                    if(seat&&mirroredPassengers[seat]&&seat.currentPassengerTransform==mirroredPassengers[seat].transform)
                    {
                        SetPassenger.Invoke(seat,new object[]{null});
                    }
                    mirroredPassengers.Remove(seat);
                }

                // While any entry is unresolved, the same snapshot is reapplied on each call;
                // entries that already resolved see no change.
                if(!unresolved)
                {
                    pending=null;
                }
            }
        }

        internal static void Clear()
        {
            // Returns early when there is nothing to reset.
            if(currentScene==null&&registeredClients.Count==0&&queuedTargets.Count==0)
            {
                return;
            }

            // Handlers are removed from each registered client so RegisterClients can register
            // them again later.
            foreach(NetworkClient client in registeredClients)
            {
                if(client!=null)
                {
                    client.UnregisterHandler(SnapshotMessage);
                }
            }
            registeredClients.Clear();
            targets.Clear();
            mirroredPassengers.Clear();
            occupiedSeats.Clear();
            queuedTargets.Clear();
            queuedIds.Clear();
            seatScratch.Clear();
            activeMirrors.Clear();
            pending=null;
            // A null scene makes the seat events and QueueTarget ignore input until Prepare runs
            // again.
            currentScene=null;
            dirty=false;
            nextHeartbeat=0f;
        }

        internal static void Shutdown()
        {
            // Unhooks the events only if they were hooked, so Initialize can hook them again
            // afterwards.
            if(initialized)
            {
                VehicleSeat.onPassengerEnterGlobal-=PassengerEnter;
                VehicleSeat.onPassengerExitGlobal-=PassengerExit;
                initialized=false;
            }
            Clear();
        }

        /// <summary>
        /// Wire format: the scene name, a ushort count, then a seat id and key pair for each entry;
        /// Synchronize adds to seats and keys together so they stay the same length.
        /// </summary>
        internal sealed class Snapshot : MessageBase
        {
            internal string scene;
            internal readonly List<NetworkInstanceId> seats=new List<NetworkInstanceId>();
            internal readonly List<string> keys=new List<string>();

            public override void Serialize(NetworkWriter writer)
            {
                writer.Write(scene);
                writer.Write((ushort)seats.Count);
                for(int i=0;i<seats.Count;i++)
                {
                    writer.Write(seats[i]);
                    writer.Write(keys[i]);
                }
            }

            public override void Deserialize(NetworkReader reader)
            {
                scene=reader.ReadString();
                // Entries are appended to the lists, which start empty on each new instance.
                int count=reader.ReadUInt16();
                for(int i=0;i<count;i++)
                {
                    seats.Add(reader.ReadNetworkId());
                    keys.Add(reader.ReadString());
                }
            }
        }
    }
}
