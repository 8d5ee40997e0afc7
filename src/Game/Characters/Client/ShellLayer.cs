/*
 * Mirrors the skinned mesh renderers under a model as shadowless copies that share each source's
 * mesh and bones, so each copy deforms with the animated source. Show builds the copies on first
 * use or when the model changes, gives every submesh one material, and pushes color and world
 * offset through a shared property block only when they change. Each Show also copies each
 * source's enabled state onto its shell, so it is meant to be called every frame while the layer
 * should be visible. Hide only disables the shells, while Dispose destroys them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
    /// <summary>
    /// Huellen-Schicht: kopiert die SkinnedMeshRenderer eines Modells als eigene Huellen-Renderer
    /// unter ein Kindobjekt des Modells. Jeder Zeichner haelt einen eigenen Layer.
    /// </summary>
    internal sealed class ShellLayer
    {
        private readonly string m_Name;
        /// <summary>
        /// Shared by all layers: IsShellRenderer relies on this prefix so that one layer never
        /// copies another layer's shells on the same model.
        /// </summary>
        private const string k_RootPrefix = "PresentationShell.";
        private const string k_ShellObjectName = "ShellSurface";

        private GameObject m_Model;
        private GameObject m_Root;
        private Material m_Material;
        private Color m_Color;
        private Vector3 m_WorldOffset;
        private bool m_IsVisible;
        private bool m_HasBlock;
        /// <summary>
        /// Parallel to m_Shells: the shell at index i copies the source at index i.
        /// </summary>
        private readonly List<SkinnedMeshRenderer> m_Sources = new List<SkinnedMeshRenderer>();
        private readonly List<SkinnedMeshRenderer> m_Shells = new List<SkinnedMeshRenderer>();
        private readonly MaterialPropertyBlock m_Block = new MaterialPropertyBlock();
        /// <summary>
        /// Static scratch list for GetComponentsInChildren, shared by all instances and cleared at
        /// the end of each Build.
        /// </summary>
        private static readonly List<SkinnedMeshRenderer> s_SourceBuffer = new List<SkinnedMeshRenderer>();

        /// <summary>
        /// Erkennt Huellen-Renderer am Namen ihres Wurzelobjekts.
        /// </summary>
        public static bool IsShellRenderer(Renderer renderer)
        {
            var parent = renderer.transform.parent;
            return parent != null && parent.name.StartsWith(k_RootPrefix, StringComparison.Ordinal);
        }

        public ShellLayer(string layerName)
        {
            // For example, the layer name "SpeedTrail1" gives the root object name
            // "PresentationShell.SpeedTrail1".
            m_Name = k_RootPrefix + layerName;
        }

        public void Show(GameObject model, Material material, Color color, Vector3 worldOffset)
        {
            if (model == null || material == null)
            {
                Hide();
                return;
            }

            // Rebuilds when the model changes or the root was destroyed from outside. Build must
            // run before the material check because it resets m_Material and m_HasBlock, so the
            // new shells receive both.
            if (model != m_Model || m_Root == null)
            {
                Build(model);
            }
            if (material != m_Material)
            {
                m_Material = material;
                ApplyMaterial();
            }

            // The block is reapplied only on a change, or once after a rebuild while m_HasBlock is
            // false.
            if (!m_HasBlock || color != m_Color || worldOffset != m_WorldOffset)
            {
                m_HasBlock = true;
                m_Color = color;
                m_WorldOffset = worldOffset;
                m_Block.SetColor(ShellMaterials.s_BaseColorId, color);
                m_Block.SetVector(ShellMaterials.s_WorldOffsetId, worldOffset);
                for (var i = 0; i < m_Shells.Count; i++)
                {
                    m_Shells[i].SetPropertyBlock(m_Block);
                }
            }

            // A shell follows its source: a destroyed, disabled or force-hidden source leaves its
            // shell off.
            for (var i = 0; i < m_Shells.Count; i++)
            {
                var source = m_Sources[i];
                m_Shells[i].enabled = source != null && source.enabled && !source.forceRenderingOff;
            }
            m_IsVisible = true;
        }

        public void Hide()
        {
            if (!m_IsVisible)
            {
                return;
            }
            m_IsVisible = false;
            for (var i = 0; i < m_Shells.Count; i++)
            {
                if (m_Shells[i] != null)
                {
                    m_Shells[i].enabled = false;
                }
            }
        }

        public void Dispose()
        {
            if (m_Root != null)
            {
                // Destroying the root removes all shells with it, and Unity carries this out at
                // the end of the frame.
                UnityEngine.Object.Destroy(m_Root);
            }
            m_Root = null;
            m_Model = null;
            m_Sources.Clear();
            m_Shells.Clear();
            m_IsVisible = false;
        }

        private void Build(GameObject model)
        {
            Dispose();
            m_Model = model;
            m_Material = null;
            m_HasBlock = false;
            m_Root = new GameObject(m_Name);
            m_Root.transform.SetParent(model.transform, false);

            // Inactive children are included, so shells also exist for renderers that are switched
            // on later.
            model.GetComponentsInChildren(true, s_SourceBuffer);
            for (var i = 0; i < s_SourceBuffer.Count; i++)
            {
                var source = s_SourceBuffer[i];
                // Skips renderers without a mesh and shells belonging to other layers on the same
                // model.
                if (source.sharedMesh == null || IsShellRenderer(source))
                {
                    continue;
                }

                var shell = new GameObject(k_ShellObjectName);
                shell.transform.SetParent(m_Root.transform, false);
                var skinned = shell.AddComponent<SkinnedMeshRenderer>();
                skinned.sharedMesh = source.sharedMesh;
                // Sharing bones and root bone lets the shell follow the source's skeleton without
                // an animation of its own.
                skinned.bones = source.bones;
                skinned.rootBone = source.rootBone;
                skinned.localBounds = source.localBounds;
                skinned.shadowCastingMode = ShadowCastingMode.Off;
                skinned.receiveShadows = false;
                skinned.lightProbeUsage = LightProbeUsage.Off;
                // Starts disabled, and Show enables it in the same call once the material and
                // block are set.
                skinned.enabled = false;
                m_Sources.Add(source);
                m_Shells.Add(skinned);
            }
            s_SourceBuffer.Clear();
        }

        private void ApplyMaterial()
        {
            for (var i = 0; i < m_Shells.Count; i++)
            {
                var shell = m_Shells[i];
                // A mesh with three submeshes gets an array of three references to the same
                // material.
                var subMeshes = new Material[shell.sharedMesh.subMeshCount];
                for (var k = 0; k < subMeshes.Length; k++)
                {
                    subMeshes[k] = m_Material;
                }
                shell.sharedMaterials = subMeshes;
            }
        }
    }
}
