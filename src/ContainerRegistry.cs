/*
 * Keeps a list of scene Container components, which discovery reads instead of searching the
 * scene. Initialize registers every existing container, including inactive ones. Register adds a
 * container and attaches a ContainerRegistryLifetime component that removes the entry when the
 * object is destroyed. Snapshot returns the active containers without the DontSave hide flag and
 * prunes destroyed ones, so entries are still cleaned up if the component cannot be attached.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LocalCraftFromStoragePrime
{
    internal static class ContainerRegistry
    {
        private static readonly List<Container> Containers = new List<Container>();
        private static bool _reportedLifetimeFailure;

        internal static void Initialize()
        {
            foreach (var container in UnityEngine.Object.FindObjectsByType<Container>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None))
            {
                Register(container);
            }
        }

        internal static void Register(Container container)
        {
            // Contains is a linear search. Registering a container that is already present is
            // ignored, so this method never adds duplicates.
            if (container == null || Containers.Contains(container))
            {
                return;
            }

            Containers.Add(container);
            if (StorageTrace.Enabled)
            {
                StorageTrace.Chest("registry-added", container, 0, "membership only");
            }
            try
            {
                (container.GetComponent<ContainerRegistryLifetime>()
                    ?? container.gameObject.AddComponent<ContainerRegistryLifetime>())
                    .Container = container;
            }
            catch (Exception error)
            {
                // Only the first failure is logged, until Clear resets the flag.
                if (!_reportedLifetimeFailure)
                {
                    _reportedLifetimeFailure = true;
                    Plugin.Log.LogWarning("Container lifetime tracking unavailable; using snapshot cleanup: "
                        + error.GetType().Name + ": " + error.Message);
                }
            }
        }

        internal static void Remove(Container container)
        {
            if (Containers.Remove(container) && StorageTrace.Enabled)
            {
                StorageTrace.Chest("registry-removed", container, 0, "membership only");
            }
        }

        internal static void Clear()
        {
            Containers.Clear();
            _reportedLifetimeFailure = false;
        }

        internal static IReadOnlyList<Container> Snapshot()
        {
            var snapshot = new List<Container>(Containers.Count);
            // Walking backwards means RemoveAt does not shift entries that are still to be
            // visited. As a side effect, the snapshot lists containers in reverse registration
            // order.
            for (int index = Containers.Count - 1; index >= 0; index--)
            {
                var container = Containers[index];
                // Unity's null comparison also matches destroyed objects, so their entries are
                // pruned here.
                if (container == null)
                {
                    Containers.RemoveAt(index);
                    continue;
                }

                if (container.gameObject.activeInHierarchy
                    && (container.hideFlags & HideFlags.DontSave) == 0)
                {
                    snapshot.Add(container);
                }
            }
            return snapshot;
        }
    }

    internal sealed class ContainerRegistryLifetime : MonoBehaviour
    {
        internal Container Container;

        private void OnDestroy()
        {
            // ReferenceEquals bypasses Unity's destroyed-object check, so the entry is still
            // removed while the container itself is being destroyed.
            if (!ReferenceEquals(Container, null))
            {
                ContainerRegistry.Remove(Container);
            }
        }
    }
}
