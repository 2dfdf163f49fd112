using System.Collections.Generic;
using UnityEngine;

namespace evderix.Mimic;

/// <summary>
/// A live copy of another player's <c>Player Visuals</c>.
///
/// The clone is built inside its own holder object, which stays hidden. Every behaviour and collider is
/// removed from it, and it is put back into the prefab's rest pose. Only then is it unparented and shown,
/// so the body never draws unfinished.
/// </summary>
internal sealed class MimicBody : MonoBehaviour
{
	/// <summary>The fill offset that shows the health bar as full.</summary>
	private const float HealthFullOffset = -0.5f;

	/// <summary>The player this body was copied from.</summary>
	public PlayerAvatar Source { get; private set; }

	/// <summary>The clone's head bone, or the clone's root if none was found.</summary>
	public Transform Head { get; private set; }

	/// <summary>The clone's Animator.</summary>
	public Animator Animator { get; private set; }

	/// <summary>The clone's HeadSide / HeadUp bones.</summary>
	public Transform HeadSide { get; private set; }
	public Transform HeadUp { get; private set; }

	/// <summary>The clone's BodyTopSide / BodyTopUp bones.</summary>
	public Transform BodyTopSide { get; private set; }
	public Transform BodyTopUp { get; private set; }

	/// <summary>
	/// The clone's jaw bone - the mouth hinge. Null where the clone has none.
	/// </summary>
	public Transform Jaw { get; private set; }

	/// <summary>The player's <c>rotationMaxAngle</c> at spawn: how far the jaw may go.</summary>
	public float JawMaxAngle { get; private set; }

	/// <summary>The clone's face bones and its eyelid shapes.</summary>
	public MimicFace Face { get; private set; }

	/// <summary>The clone's left arm bone.</summary>
	public Transform LeftArm { get; private set; }

	/// <summary>The player's left arm pose while they hold a flashlight.</summary>
	public Vector3 LeftArmFlashlightPose { get; private set; }

	/// <summary>The player's left arm pose with nothing in the hand.</summary>
	public Vector3 LeftArmBasePose { get; private set; }

	/// <summary>How many materials were made ours rather than sharing the prefab's - health fill included.</summary>
	public int MaterialsCopied { get; private set; }

	/// <summary>
	/// Makes the copy: clones the player's visuals under a hidden holder, strips and re-poses the clone,
	/// copies its materials, then places it at <paramref name="position"/> and shows it.
	/// </summary>
	public static MimicBody Create(PlayerAvatar source, Vector3 position, Quaternion rotation)
	{
		GameObject holder = new GameObject("Holder");
		// The holder is inactive before anything is cloned into it, so the clone starts inactive
		// and the copied scripts never get Awake or OnEnable before they are stripped.
		holder.SetActive(false);

		GameObject proxy = Instantiate(source.playerAvatarVisuals.gameObject, holder.transform);
		proxy.name = "Player Visuals Proxy";

		PlayerAvatarVisuals visuals = proxy.GetComponent<PlayerAvatarVisuals>();

		// The head bone, taken only if it really lies under the clone; otherwise the clone's root.
		Transform head = visuals != null ? Own(visuals.headLookAtTransform, proxy.transform) : null;
		if (head == null)
		{
			head = proxy.transform;
		}

		// The head and torso bones, each only if it is one of the clone's own.
		Transform headSide = visuals != null ? Own(visuals.headSideTransform, proxy.transform) : null;
		Transform headUp = visuals != null ? Own(visuals.headUpTransform, proxy.transform) : null;

		Transform bodyTopSide = visuals != null ? Own(visuals.bodyTopSideTransform, proxy.transform) : null;
		Transform bodyTopUp = visuals != null ? Own(visuals.bodyTopUpTransform, proxy.transform) : null;

		// The grabber's parts and light, hidden on the copy further down.
		List<GameObject> grabberParts = new List<GameObject>();
		Light grabberLight = null;
		PlayerAvatarRightArm grabber = proxy.GetComponent<PlayerAvatarRightArm>();
		if (grabber != null)
		{
			if (grabber.grabberTransform != null)
			{
				grabberParts.Add(grabber.grabberTransform.gameObject);
			}
			if (grabber.grabberClawParent != null)
			{
				grabberParts.Add(grabber.grabberClawParent.gameObject);
			}
			if (grabber.grabberOrb != null)
			{
				grabberParts.Add(grabber.grabberOrb.gameObject);
			}
			if (grabber.grabberOrbSpheres != null)
			{
				foreach (GameObject sphere in grabber.grabberOrbSpheres)
				{
					if (sphere != null)
					{
						grabberParts.Add(sphere);
					}
				}
			}
			grabberLight = grabber.grabberLight;
		}

		// The left arm bone and the two poses the player's script switches between: one while a flashlight
		// is held, one with nothing in the hand.
		Transform leftArm = null;
		Vector3 leftArmFlashlightPose = Vector3.zero;
		Vector3 leftArmBasePose = Vector3.zero;
		PlayerAvatarLeftArm leftArmRig = proxy.GetComponent<PlayerAvatarLeftArm>();
		if (leftArmRig != null)
		{
			leftArm = Own(leftArmRig.leftArmTransform, proxy.transform);
			leftArmFlashlightPose = leftArmRig.flashlightPose;
			leftArmBasePose = leftArmRig.basePose;
		}

		// The talk animation's object is the mouth hinge.
		PlayerAvatarTalkAnimation talkAnimation = proxy.GetComponent<PlayerAvatarTalkAnimation>();
		Transform jaw = talkAnimation != null && talkAnimation.objectToRotate != null
			? talkAnimation.objectToRotate.transform
			: null;
		// ...but only if it really lies under the clone, and is not the clone's root itself.
		if (jaw != null && (jaw == proxy.transform || !jaw.IsChildOf(proxy.transform)))
		{
			jaw = null;
		}
		float jawMaxAngle = talkAnimation != null ? talkAnimation.rotationMaxAngle : 0f;

		// Expression and eyes may sit on the root or further down in the clone.
		PlayerExpression expression = proxy.GetComponent<PlayerExpression>();
		if (expression == null)
		{
			expression = proxy.GetComponentInChildren<PlayerExpression>(true);
		}
		PlayerEyes eyes = proxy.GetComponent<PlayerEyes>();
		if (eyes == null)
		{
			eyes = proxy.GetComponentInChildren<PlayerEyes>(true);
		}
		MimicFace face = MimicFace.Read(proxy.transform, expression, eyes, visuals);

		// The cosmetics are noted before their components are removed, so their lights can stay on.
		List<Transform> liveCosmetics = new List<Transform>();
		foreach (Cosmetic cosmetic in proxy.GetComponentsInChildren<Cosmetic>(true))
		{
			if (cosmetic != null)
			{
				liveCosmetics.Add(cosmetic.transform);
			}
		}

		// Every behaviour and collider goes, and everything is moved to the default layer.
		foreach (MonoBehaviour behaviour in proxy.GetComponentsInChildren<MonoBehaviour>(true))
		{
			// DestroyImmediate rather than Destroy: Destroy only takes effect at the end of the
			// frame, so the scripts would still exist during the re-pose, the effect silencing and
			// the Rebind below.
			Object.DestroyImmediate(behaviour);
		}
		foreach (Collider collider in proxy.GetComponentsInChildren<Collider>(true))
		{
			Object.DestroyImmediate(collider);
		}
		foreach (Transform node in proxy.GetComponentsInChildren<Transform>(true))
		{
			// Layer 0 is Unity's default layer.
			node.gameObject.layer = 0;
		}

		ResetToPrefabPose(proxy.transform);
		HideGrabber(proxy.transform, head, grabberParts, grabberLight);
		QuietEffects(proxy.transform, liveCosmetics);

		// A dead or disabled player's health material gets its fill restored on the copy.
		PlayerHealth health = source.playerHealth;
		// Only a dead or disabled player's bar is refilled; a living player's bar is copied as it
		// is.
		Material healthMaterial = (source.deadSet || source.isDisabled) && health != null
			? health.healthMaterial
			: null;
		int overlaysCleared = 0;
		int fillsFilled = 0;

		// Every material is copied, so nothing done to this body shows up on the player it was copied from.
		List<Material> ownMaterials = new List<Material>();
		foreach (Renderer renderer in proxy.GetComponentsInChildren<Renderer>(true))
		{
			Material[] materials = renderer.sharedMaterials;
			for (int i = 0; i < materials.Length; i++)
			{
				if (materials[i] == null)
				{
					continue;
				}
				// This must be checked before the slot is replaced, because the new copy never
				// equals the player's material.
				bool isHealthBar = healthMaterial != null && materials[i] == healthMaterial;
				// Without a copy, every change below would also show on the source player, who
				// shares these materials.
				materials[i] = new Material(materials[i]);
				ownMaterials.Add(materials[i]);
				if (ClearHurtOverlay(materials[i]))
				{
					overlaysCleared++;
				}
				if (isHealthBar && FillHealthBar(materials[i], health))
				{
					fillsFilled++;
				}
			}
			// sharedMaterials hands back a new array, so the edited array has to be assigned back
			// or the renderer keeps the originals.
			renderer.sharedMaterials = materials;
			// The copy casts shadows whatever the player's renderer had set.
			renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
		}

		// The animator may be on the root or further down.
		Animator animator = proxy.GetComponent<Animator>();
		if (animator == null)
		{
			animator = proxy.GetComponentInChildren<Animator>(true);
		}
		GameObject animatorObject = animator != null ? animator.gameObject : proxy;

		MimicAnimationEvents events = animatorObject.AddComponent<MimicAnimationEvents>();

		// MimicBody and MimicAnimationEvents are added only after the strip, so that loop never
		// removes them.
		MimicBody body = proxy.AddComponent<MimicBody>();
		body.Source = source;
		body.Head = head;
		body.Animator = animator;
		body.HeadSide = headSide;
		body.HeadUp = headUp;
		body.BodyTopSide = bodyTopSide;
		body.BodyTopUp = bodyTopUp;
		body.Jaw = jaw;
		body.JawMaxAngle = jawMaxAngle;
		body.Face = face;
		body.LeftArm = leftArm;
		body.LeftArmFlashlightPose = leftArmFlashlightPose;
		body.LeftArmBasePose = leftArmBasePose;
		body.MaterialsCopied = ownMaterials.Count;

		// The copied materials are freed along with the body.
		body._ownMaterials.AddRange(ownMaterials);

		// With worldPositionStays false, the local position and rotation become world values; the
		// next line then places the body.
		proxy.transform.SetParent(null, false);
		proxy.transform.SetPositionAndRotation(position, rotation);

		// Destroy is deferred, but the proxy has already left the holder, so it is not destroyed
		// along with it.
		Destroy(holder);
		// The body is shown only after it has been placed, so it never draws a frame at the origin
		// or under the holder.
		proxy.SetActive(true);

		// Rebound and posed at once, so the first visible frame uses the stripped clone.
		if (animator != null)
		{
			// Rebind picks up the stripped hierarchy and the reset bone poses. Update(0f)
			// evaluates the pose right away instead of on the next animator tick.
			animator.Rebind();
			animator.Update(0f);
		}
		return body;
	}

	/// <summary>
	/// <paramref name="node"/>, but only if it really is one of the clone's own bones.
	/// </summary>
	private static Transform Own(Transform node, Transform cloneRoot)
	{
		if (node == null)
		{
			return null;
		}
		return node.IsChildOf(cloneRoot) ? node : null;
	}

	private readonly List<Material> _ownMaterials = new List<Material>();

	/// <summary>The hurt overlay's strength on the player's materials.</summary>
	private static readonly int OverlayAmount = Shader.PropertyToID("_ColorOverlayAmount");

	/// <summary>The health draw's shader offset - see <see cref="FillHealthBar"/>.</summary>
	private static readonly int HealthOffset = Shader.PropertyToID("_OffsetX");

	/// <summary>The two colours the health draw tints itself with - see <see cref="FillHealthBar"/>.</summary>
	private static readonly int AlbedoColor = Shader.PropertyToID("_AlbedoColor");
	private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");

	/// <summary>
	/// Clears the hurt overlay on <paramref name="copy"/>'s own material. True if there was one to clear.
	/// </summary>
	private static bool ClearHurtOverlay(Material copy)
	{
		if (!copy.HasProperty(OverlayAmount))
		{
			return false;
		}
		bool wasFlashing = copy.GetFloat(OverlayAmount) > 0f;
		copy.SetFloat(OverlayAmount, 0f);
		return wasFlashing;
	}

	/// <summary>
	/// Shows the copy's own health fill as full, tinted with the player's health colour at its full end.
	/// True if there was a fill to fill.
	/// </summary>
	private static bool FillHealthBar(Material copy, PlayerHealth health)
	{
		if (!copy.HasProperty(HealthOffset))
		{
			return false;
		}
		// An offset of -0.5 shows the fill as full.
		copy.SetFloat(HealthOffset, HealthFullOffset);
		Gradient colour = health.healthMaterialColor;
		if (colour != null)
		{
			// The gradient's end at 1 is the colour for full health.
			Color full = colour.Evaluate(1f);
			if (copy.HasProperty(AlbedoColor))
			{
				copy.SetColor(AlbedoColor, full);
			}
			if (copy.HasProperty(EmissionColor))
			{
				// The emission keeps the alpha it already had.
				full.a = copy.GetColor(EmissionColor).a;
				copy.SetColor(EmissionColor, full);
			}
		}
		return true;
	}

	/// <summary>
	/// Hides the grabber's parts under the clone - except any part the head lies under - and turns off the
	/// grabber light when it belongs to the clone.
	/// </summary>
	private static void HideGrabber(Transform cloneRoot, Transform head, List<GameObject> parts, Light light)
	{
		foreach (GameObject part in parts)
		{
			if (part == null)
			{
				continue;
			}
			Transform node = part.transform;
			// Parts that do not lie under the clone, such as references that still point at the
			// source player, are skipped so the player is never touched. The root itself is
			// skipped as well, because hiding it would hide the whole body.
			if (!node.IsChildOf(cloneRoot) || node == cloneRoot)
			{
				continue;
			}
			// A part that carries the head stays, or the head would go with it.
			if (head.IsChildOf(node))
			{
				continue;
			}
			if (part.activeSelf)
			{
				part.SetActive(false);
			}
		}
		// The light is turned off only if it is the clone's own, never the player's.
		if (light != null && light.transform.IsChildOf(cloneRoot) && light.enabled)
		{
			light.enabled = false;
		}
	}

	/// <summary>
	/// Stops and clears every particle system, turns off every audio source, makes every rigidbody kinematic
	/// without gravity, and turns off every light except those on a shown cosmetic.
	/// </summary>
	private static void QuietEffects(Transform cloneRoot, List<Transform> cosmetics)
	{
		int particles = 0;
		foreach (ParticleSystem system in cloneRoot.GetComponentsInChildren<ParticleSystem>(true))
		{
			ParticleSystem.MainModule main = system.main;
			main.playOnAwake = false;
			ParticleSystem.EmissionModule emission = system.emission;
			emission.enabled = false;
			// Emission is off and playOnAwake is cleared first, so nothing starts again when the
			// body is activated. StopEmittingAndClear then removes particles that are already
			// alive.
			system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
			system.Clear(false);
			particles++;
		}

		int sounds = 0;
		foreach (AudioSource audio in cloneRoot.GetComponentsInChildren<AudioSource>(true))
		{
			audio.playOnAwake = false;
			audio.enabled = false;
			sounds++;
		}

		int bodies = 0;
		foreach (Rigidbody rigidbody in cloneRoot.GetComponentsInChildren<Rigidbody>(true))
		{
			rigidbody.isKinematic = true;
			rigidbody.useGravity = false;
			bodies++;
		}

		foreach (Light light in cloneRoot.GetComponentsInChildren<Light>(true))
		{
			// Lights on a cosmetic stay on only if the cosmetic is actually shown. A cosmetic the
			// player has hidden keeps its light off.
			if (light.enabled && !ShownCosmetic(light.transform, cloneRoot, cosmetics))
			{
				light.enabled = false;
			}
		}
	}

	/// <summary>
	/// True if <paramref name="node"/> lies under one of <paramref name="cosmetics"/> and every object from it
	/// up to the clone's root is active.
	/// </summary>
	private static bool ShownCosmetic(Transform node, Transform cloneRoot, List<Transform> cosmetics)
	{
		bool underCosmetic = false;
		foreach (Transform cosmetic in cosmetics)
		{
			if (cosmetic != null && node.IsChildOf(cosmetic))
			{
				underCosmetic = true;
				break;
			}
		}
		if (!underCosmetic)
		{
			return false;
		}
		// The walk stops before the root. The root is still inactive at this point and is shown
		// later, so its own flag is not checked.
		for (Transform current = node; current != null && current != cloneRoot; current = current.parent)
		{
			if (!current.gameObject.activeSelf)
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Puts every node of the clone back to the local position, rotation, scale, active state and renderer
	/// state of the matching node in the <c>PlayerAvatar</c> prefab's <c>Player Visuals</c>.
	/// </summary>
	private static void ResetToPrefabPose(Transform cloneRoot)
	{
		// If the prefab or its Player Visuals child cannot be found, no reset happens and the
		// clone keeps the pose it was copied in.
		GameObject original = Resources.Load<GameObject>("PlayerAvatar");
		Transform reference = original != null ? original.transform.Find("Player Visuals") : null;
		if (reference == null)
		{
			return;
		}
		int reset = 0;
		int active = 0;
		int renderers = 0;
		int extra = 0;
		ResetNode(cloneRoot, reference, ref reset, ref active, ref renderers, ref extra);
	}

	/// <summary>
	/// One node of the reset pass, then each child, matched to the prefab's child of the same name and the
	/// same index among children of that name. A child with no match is left as it is and counted in
	/// <paramref name="extra"/> along with everything under it.
	/// </summary>
	private static void ResetNode(Transform node, Transform reference,
		ref int reset, ref int active, ref int renderers, ref int extra)
	{
		node.localPosition = reference.localPosition;
		node.localRotation = reference.localRotation;
		node.localScale = reference.localScale;
		reset++;
		if (node.gameObject.activeSelf != reference.gameObject.activeSelf)
		{
			node.gameObject.SetActive(reference.gameObject.activeSelf);
			active++;
		}

		// Renderer enabled state, matched by type and by index among renderers of that type.
		Renderer[] referenceRenderers = reference.GetComponents<Renderer>();
		if (referenceRenderers.Length > 0)
		{
			Dictionary<System.Type, int> typeIndex = new();
			foreach (Renderer renderer in node.GetComponents<Renderer>())
			{
				System.Type type = renderer.GetType();
				// A type seen for the first time reads as index 0.
				typeIndex.TryGetValue(type, out int index);
				typeIndex[type] = index + 1;
				foreach (Renderer original in referenceRenderers)
				{
					if (original.GetType() != type)
					{
						continue;
					}
					// This picks the n-th renderer of the same type. For example, the second
					// MeshRenderer on the node (index 1) takes its enabled state from the second
					// MeshRenderer on the prefab node.
					if (index-- == 0)
					{
						if (renderer.enabled != original.enabled)
						{
							renderer.enabled = original.enabled;
							renderers++;
						}
						break;
					}
				}
			}
		}

		Dictionary<string, int> nameIndex = new();
		foreach (Transform child in node)
		{
			// Same-named siblings are matched by order. For example, the third child called "Bone"
			// pairs with the prefab's third "Bone".
			nameIndex.TryGetValue(child.name, out int index);
			nameIndex[child.name] = index + 1;
			Transform match = NthChildNamed(reference, child.name, index);
			if (match == null)
			{
				// The count includes the child itself, because GetComponentsInChildren returns the
				// node's own Transform too.
				extra += child.GetComponentsInChildren<Transform>(true).Length;
				continue;
			}
			ResetNode(child, match, ref reset, ref active, ref renderers, ref extra);
		}
	}

	/// <summary>The <paramref name="index"/>th child of <paramref name="parent"/> named exactly <paramref name="name"/>.</summary>
	private static Transform NthChildNamed(Transform parent, string name, int index)
	{
		foreach (Transform child in parent)
		{
			if (child.name != name)
			{
				continue;
			}
			// The index counts only children with this exact name, and null is returned when there
			// are fewer of them than the index.
			if (index-- == 0)
			{
				return child;
			}
		}
		return null;
	}

	/// <summary>
	/// Removes the copy.
	/// </summary>
	public void Destroy()
	{
		Destroy(gameObject);
	}

	private void OnDestroy()
	{
		foreach (Material material in _ownMaterials)
		{
			if (material != null)
			{
				// Materials made with new Material are not freed along with the GameObject, so
				// each copy is destroyed here. Without this they would pile up with each body.
				Destroy(material);
			}
		}
		_ownMaterials.Clear();
	}
}
