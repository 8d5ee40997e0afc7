/*
 * When constructed, captures a reference frame for the Motion bone and for three spine bones
 * relative to the model root. It then turns angle triples into extra rotations about the .gla
 * axes, expressed in each bone's local frame. Because the references are taken in the constructor,
 * it must be built while the model still has the pose its axes should refer to. Apply multiplies
 * onto each bone's current local rotation instead of replacing it, so each call adds to whatever
 * pose the bone has at that moment.
 */
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
   // Dreht die Wirbelsaeulen-Bones (lower_lumbar, upper_lumbar, thoracic) des Modells
   // um die Achsen der .gla.
   public sealed class CharacterSpinePose
   {
      private const string k_LowerLumbarName = "lower_lumbar";
      private const string k_UpperLumbarName = "upper_lumbar";
      private const string k_ThoracicName = "thoracic";
      private const string k_MotionName = "Motion";

      private readonly Transform m_ModelRoot;
      private readonly Transform m_Motion;
      private readonly Quaternion m_MotionBindInverse;
      private readonly SpineBone m_LowerLumbar;
      private readonly SpineBone m_UpperLumbar;
      private readonly SpineBone m_Thoracic;

      public CharacterSpinePose(Transform modelRoot)
      {
         m_ModelRoot = modelRoot;
         m_Motion = FindDeep(modelRoot, k_MotionName);
         if (m_Motion != null)
         {
            // m_MotionBindInverse is used only when m_Motion exists, since MotionForward returns
            // early otherwise.
            m_MotionBindInverse = Quaternion.Inverse(ModelRotation(m_Motion));
         }
         m_LowerLumbar = CreateBone(k_LowerLumbarName);
         m_UpperLumbar = CreateBone(k_UpperLumbarName);
         m_Thoracic = CreateBone(k_ThoracicName);
      }

      // Vorwaertsachse des Motion-Bones relativ zur Bind-Pose, umgerechnet in die Achsen
      // des Spielweltraums.
      public Vector3 MotionForward()
      {
         if (m_Motion == null)
         {
            return new Vector3(0.0f, -1.0f, 0.0f);
         }
         // In the bind pose, forward is (0, 0, 1), which the remap below turns into (0, -1, 0),
         // the same value as the fallback.
         Vector3 forward = ModelRotation(m_Motion) * m_MotionBindInverse * Vector3.forward;
         return new Vector3(-forward.x, -forward.z, forward.y);
      }

      // angles ist PLAYERSPACE (rotations.md: pitch, yaw, roll); jede Ebene dreht ihr
      // Bone um die Achsen der .gla des Modells, nicht um Unitys Welt-Achsen.
      public void Apply(Vector3 lowerLumbarAngles, Vector3 upperLumbarAngles, Vector3 thoracicAngles)
      {
         m_LowerLumbar.Rotate(lowerLumbarAngles);
         m_UpperLumbar.Rotate(upperLumbarAngles);
         m_Thoracic.Rotate(thoracicAngles);
      }

      // Die Achsen der .gla im Modellraum: die X-Achse wird im Unity-Export zu Y.
      private static readonly Vector3 s_GlaAxisX = Vector3.up;
      private static readonly Vector3 s_GlaAxisY = Vector3.left;
      private static readonly Vector3 s_GlaAxisZ = Vector3.back;

      private SpineBone CreateBone(string boneName)
      {
         Transform bone = FindDeep(m_ModelRoot, boneName);
         if (bone == null)
         {
            Debug.LogError("[CharacterSpinePose] Bone '" + boneName + "' fehlt unter " + m_ModelRoot.name + ".");
            // A default SpineBone has no transform, so its Rotate does nothing.
            return default;
         }
         // Die Referenzachsen werden gegen die Modellrotation des Bones zurueckgedreht.
         Quaternion referenceInverse = Quaternion.Inverse(ModelRotation(bone));
         // Maps the model-space .gla axes into the bone's own frame at capture time.
         return new SpineBone(bone, referenceInverse * s_GlaAxisX, referenceInverse * s_GlaAxisY, referenceInverse * s_GlaAxisZ);
      }

      private Quaternion ModelRotation(Transform bone)
      {
         // Measured relative to the model root, so turning VisualRoot does not change the captured
         // references.
         return Quaternion.Inverse(m_ModelRoot.rotation) * bone.rotation;
      }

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

      private readonly struct SpineBone
      {
         private readonly Transform m_Bone;
         private readonly Vector3 m_AxisX;
         private readonly Vector3 m_AxisY;
         private readonly Vector3 m_AxisZ;
         private readonly Quaternion m_ReferenceInverse;

         public SpineBone(Transform bone, Vector3 axisX, Vector3 axisY, Vector3 axisZ)
         {
            m_Bone = bone;
            m_AxisX = axisX;
            m_AxisY = axisY;
            m_AxisZ = axisZ;
            // With zero angles, AnglesToAxis gives forward (1, 0, 0) and up (0, 0, 1). The target
            // rotation then equals LookRotation(axisZ, axisX), and multiplying by this inverse
            // leaves the bone unchanged.
            m_ReferenceInverse = Quaternion.Inverse(Quaternion.LookRotation(axisZ, axisX));
         }

         public void Rotate(Vector3 angles)
         {
            if (m_Bone == null)
            {
               return;
            }

            // angles.z is passed as yaw and angles.y as roll.
            AnglesToAxis(angles.x, angles.z, angles.y, out Vector3 forward, out Vector3 up);
            Vector3 targetForward = forward.x * m_AxisX + forward.y * m_AxisY + forward.z * m_AxisZ;
            Vector3 targetUp = up.x * m_AxisX + up.y * m_AxisY + up.z * m_AxisZ;
            // The up vector goes to LookRotation's forward and the forward vector to its up,
            // matching how the reference was built in the constructor.
            m_Bone.localRotation *= Quaternion.LookRotation(targetUp, targetForward) * m_ReferenceInverse;
         }

         /// <summary>
         /// Takes degrees; pitch 90 with yaw and roll at 0 gives forward (0, 0, -1) and up (1, 0,
         /// 0).
         /// </summary>
         private static void AnglesToAxis(float pitch, float yaw, float roll, out Vector3 forward, out Vector3 up)
         {
            float dyaw = yaw * Mathf.Deg2Rad;
            float cosyaw = Mathf.Cos(dyaw);
            float sinyaw = Mathf.Sin(dyaw);

            float dpitch = pitch * Mathf.Deg2Rad;
            float cospitch = Mathf.Cos(dpitch);
            float sinpitch = Mathf.Sin(dpitch);

            float droll = roll * Mathf.Deg2Rad;
            float cosroll = Mathf.Cos(droll);
            float sinroll = Mathf.Sin(droll);

            forward = new Vector3(cospitch * cosyaw, cospitch * sinyaw, -sinpitch);
            up      = new Vector3(cosroll * sinpitch * cosyaw + sinroll * sinyaw, cosroll * sinpitch * sinyaw - sinroll * cosyaw, cosroll * cospitch);
         }
      }
   }
}
