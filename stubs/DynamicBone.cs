// Stand-in for the game's DynamicBone and DynamicBoneCollider components (global namespace):
// the settings that the plug-in writes, and no physics.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The real component moves the bone chain under m_Root each frame from these values, while this
/// one never updates.
/// </summary>
public class DynamicBone : MonoBehaviour
{
	public Transform m_Root;
	public float m_Damping;
	public AnimationCurve m_DampingDistrib;
	public float m_Elasticity;
	public AnimationCurve m_ElasticityDistrib;
	public float m_Stiffness;
	public AnimationCurve m_StiffnessDistrib;
	public float m_Inert;
	public AnimationCurve m_InertDistrib;
	public float m_Radius;
	public AnimationCurve m_RadiusDistrib;
	public float m_EndLength;
	public Vector3 m_EndOffset;
	public Vector3 m_Gravity;
	public Vector3 m_Force;
	public List<DynamicBoneCollider> m_Colliders;
	public List<Transform> m_Exclusions;
	public FreezeAxis m_FreezeAxis;

	public enum FreezeAxis
	{
		None,
		X,
		Y,
		Z
	}
}

public class DynamicBoneCollider : MonoBehaviour
{
	public Direction m_Direction;
	public Vector3 m_Center;
	public Bound m_Bound;
	public float m_Radius;
	public float m_Height;

	public enum Direction
	{
		X,
		Y,
		Z
	}

	public enum Bound
	{
		Outside,
		Inside
	}
}
