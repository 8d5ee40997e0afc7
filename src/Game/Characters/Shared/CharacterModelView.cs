/*
 * Instantiates a character model prefab under VisualRoot, attaches a CharacterAnimationPlayer and
 * a CharacterSpinePose to it, and applies a skin. It then passes per-frame animation steps and
 * spine angles on to those helpers and reports the blade bone's base point and direction. Load
 * replaces the model only when the skin resolves to a different model name; otherwise it only
 * reapplies the skin. Until a model has loaded, Advance does nothing, ApplyPlayerAngles only
 * rotates VisualRoot, and the blade and motion queries return their fallbacks. SetYaw and
 * ApplyPlayerAngles both overwrite VisualRoot's rotation, so whichever is called later decides it.
 */
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.CharacterManagement;
using Synotia.JediArena.Runtime.DataManagement;
using Synotia.JediArena.Runtime.PlayerSkinManagement;
using Synotia.JediArena.Runtime.PrefabManagement;
using UnityEngine;
using static Synotia.JediArena.Runtime.DataManagement.CharacterDataLoader;

namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
   // Der sichtbare Charakter einer Entity. Das Modell haengt in VisualRoot; dessen Drehung
   // ist die Blickrichtung, die das Modell mit sich dreht.
   public sealed class CharacterModelView: MonoBehaviour
   {
      private const string k_ModelAddressPrefix = "models/";
      private const string k_AnimationSetAddress = "animations/humanoid";
      private const string k_VisualRootName = "VisualRoot";
      private const string k_BladeBoneName = "rhang_tag_bone";
      /// <summary>
      /// Distance from the blade bone to the blade base along the blade direction, in game units
      /// converted by Jk2Units.ToMeters.
      /// </summary>
      private const float k_BladeBaseOffsetUnits = 4.35f;

      // Positionsoffset des Modells unter VisualRoot: -24 Einheiten in Y.
      private static readonly Vector3 s_ModelLocalPosition = new Vector3(0.0f, Jk2Units.ToMeters(-24.0f), 0.0f);
      // Klingenrichtung im lokalen Raum des Blade-Bones.
      private static readonly Vector3 s_BladeLocalDirection = Vector3.right;

      [SerializeField, Tooltip("Knoten, unter dem das Modell instanziiert wird; dreht sich mit der Blickrichtung.")]
      private Transform m_VisualRoot;

      private GameObject m_Model;
      private CharacterAnimationPlayer m_AnimationPlayer;
      private CharacterSpinePose m_SpinePose;
      private Transform m_BladeBone;
      /// <summary>
      /// Compared in Load to skip reinstantiating the same model.
      /// </summary>
      private string m_LoadedModelName;

      public bool IsLoaded => m_Model != null;
      public GameObject Model => m_Model;
      public Transform BladeBone => m_BladeBone;

      private void Awake()
      {
         // Fallback, falls das .prefab nicht angepasst wird.
         if (m_VisualRoot == null)
         {
            // Transform.Find with a plain name searches only direct children.
            m_VisualRoot = transform.Find(k_VisualRootName);
         }
      }

      // Das Modell wird nur bei einem Charakterwechsel getauscht - derselbe Charakter mit
      // anderer Farbvariante laedt nichts neu, er tauscht den Shader des bestehenden Modells.
      public void Load(string skinName)
      {
         PlayerModelCatalog catalog = ServiceLocator.Get<PlayerModelCatalog>();
         string modelName = catalog.ResolveModelName(skinName);
         if (modelName == null)
         {
            Debug.LogError("[CharacterModelView] Kein Charakter-Modell verfuegbar (angefragt: '" + skinName + "').");
            return;
         }

         // If instantiation fails, the earlier model, if any, is kept and no skin is applied,
         // because InstantiateModel returns before destroying anything.
         if (modelName != m_LoadedModelName && !InstantiateModel(modelName))
         {
            return;
         }

         // Farbvariante: exakt die angefragte Skin, wenn das Modell dazu gehoert, sonst
         // irgendeine Skin des Modells.
         SkinDefinitionLoader definitions = ServiceLocator.Get<SkinDefinitionLoader>();
         if (definitions == null)
         {
            return;
         }
         SkinDefinition definition = definitions.GetByName(skinName);
         if (definition == null || definition.ModelName != modelName)
         {
            definition = definitions.GetDefaultSkin(modelName);
         }
         if (definition != null)
         {
            ApplicationEntryPoint.Singleton.PlayerSkinManager.TryApplySkin(m_Model, definition.SkinName);
         }
      }

      public void SetYaw(float yaw)
      {
         // Resets pitch to 0, overwriting any pitch that ApplyPlayerAngles set.
         m_VisualRoot.localRotation = Quaternion.Euler(0.0f, yaw, 0.0f);
      }

      // Die Vorwaertsachse des Motion-Bones,
      // im Spielweltraum (y+ hoch, x+ rechts, z+ vorn).
      public Vector3 MotionForward()
      {
         // (0, -1, 0) is what CharacterSpinePose returns for a Motion bone still in its bind pose,
         // so this fallback matches an unrotated model.
         return m_SpinePose != null ? m_SpinePose.MotionForward() : new Vector3(0.0f, -1.0f, 0.0f);
      }

      // VisualRoot traegt legsAngles (Pitch + Yaw), jede Rumpfebene ihre eigenen Winkel.
      public void ApplyPlayerAngles(float legsPitch, float legsYaw, Vector3 lowerLumbarAngles, Vector3 upperLumbarAngles, Vector3 thoracicAngles)
      {
         m_VisualRoot.localRotation = Quaternion.Euler(legsPitch, legsYaw, 0.0f);
         // Skipped before the first model load, when only VisualRoot turns.
         m_SpinePose?.Apply(lowerLumbarAngles, upperLumbarAngles, thoracicAngles);
      }

      public void SetVisible(bool isVisible)
      {
         if (m_Model != null)
         {
            // Affects only the current model instance.
            m_Model.SetActive(isVisible);
         }
      }

      // legsAnim/torsoAnim sind Jk2Anim-Werte, ggf. mit gesetztem Reverse-Bit.
      public void Advance(int legsAnim, int torsoAnim, int deltaMs, float legsSpeed, float torsoSpeed, int lockFrame)
      {
         if (m_AnimationPlayer == null)
         {
            return;
         }
         m_AnimationPlayer.Advance(legsAnim, torsoAnim, deltaMs, legsSpeed, torsoSpeed, lockFrame);
      }

      /// <summary>
      /// Returns false while no model is loaded or the model has no blade bone. Otherwise the
      /// direction is the bone's local +X in world space, and the base lies 4.35 game units along
      /// it from the bone.
      /// </summary>
      public bool TryGetBlade(out Vector3 basePoint, out Vector3 direction)
      {
         if (m_BladeBone == null)
         {
            basePoint = default;
            direction = default;
            return false;
         }
         direction = m_BladeBone.TransformDirection(s_BladeLocalDirection).normalized;
         basePoint = m_BladeBone.position + direction * Jk2Units.ToMeters(k_BladeBaseOffsetUnits);
         return true;
      }

      // -- Privates --
      private bool InstantiateModel(string modelName)
      {
         // Both assets are loaded and checked before the old model is destroyed, so a failed load
         // leaves the current model in place.
         PrefabManager prefabs = ServiceLocator.Get<PrefabManager>();
         GameObject modelPrefab = prefabs.LoadPrefab<GameObject>(k_ModelAddressPrefix + modelName);
         HumanoidAnimationSet animationSet = prefabs.LoadPrefab<HumanoidAnimationSet>(k_AnimationSetAddress);
         if (modelPrefab == null || animationSet == null)
         {
            Debug.LogError("[CharacterModelView] Modell 'models/" + modelName + "' oder 'animations/humanoid' nicht ladbar.");
            return false;
         }

         if (m_Model != null)
         {
            Destroy(m_Model);
         }

         m_Model = Instantiate(modelPrefab, m_VisualRoot);
         m_Model.transform.SetLocalPositionAndRotation(s_ModelLocalPosition, Quaternion.identity);
         m_LoadedModelName = modelName;
         // The spine pose reads the bones' rotations as its reference here, right after
         // instantiation and before the animation player has evaluated any pose.
         m_SpinePose = new CharacterSpinePose(m_Model.transform);
         // Initialize needs CharacterTables registered with the ServiceLocator, and it throws if
         // the torso mask bone is missing.
         m_AnimationPlayer = m_Model.AddComponent<CharacterAnimationPlayer>();
         m_AnimationPlayer.Initialize(animationSet, ServiceLocator.Get<CharacterTables>().Animations);

         // Das Exportskript des Modells schreibt *weapon als rhang_tag_bone.
         m_BladeBone = FindDeep(m_Model.transform, k_BladeBoneName);
         // A missing blade bone is only logged: the load still succeeds and TryGetBlade returns
         // false.
         if (m_BladeBone == null)
         {
            Debug.LogError("[CharacterModelView] Bone '" + k_BladeBoneName + "' fehlt im Modell '" + modelName + "'.");
         }
         return true;
      }

      /// <summary>
      /// Searches depth-first, checking the node before its children, and returns null when no node
      /// matches.
      /// </summary>
      private static Transform FindDeep(Transform parent, string boneName)
      {
         if (parent.name == boneName)
         {
            return parent;
         }

         foreach (Transform child in parent)
         {
            Transform found = FindDeep(child, boneName);
            if (found != null)
            {
               return found;
            }
         }
         return null;
      }
   }
}
