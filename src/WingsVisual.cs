/*
 * Builds each player's wings by copying a child of an item prefab, strips the copy down to a few
 * component types, parents it to the player's visual and then drives it every frame. Update picks
 * the wanted type, rebuilds when it changes, tints the wings, moves the grow/shrink size and the
 * flap rate, and switches the object on or off. LateUpdate then steadies the legs, samples the
 * clip (Animate) and places the result (Pin), in that order. Build must succeed before any
 * per-frame work runs, because every later step reads the bones, clips and fold pose it records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using HarmonyLib;

namespace Wings
{
	/// <summary>
	/// Shows one player's wings: instantiates the model of the wings type the player wears,
	/// parents it to the player's visual and drives it from the player's state. It lives on the
	/// player's own object, so it disappears with the player.
	/// </summary>
	internal sealed partial class WingsVisual : MonoBehaviour
	{
		/// <summary>Local scale of the collapsed root bone; the wing bones are scaled back up by
		/// its inverse.</summary>
		private const float Collapse = 0.001f;

		/// <summary>
		/// Harmony field refs read the character's private visual object and animator; Build uses
		/// the visual as the wings' parent and the animator's layer for the copy.
		/// </summary>
		private static readonly AccessTools.FieldRef<Character, GameObject> VisualField =
			AccessTools.FieldRefAccess<Character, GameObject>("m_visual");
		private static readonly AccessTools.FieldRef<Character, Animator> AnimatorField =
			AccessTools.FieldRefAccess<Character, Animator>("m_animator");

		/// <summary>Component types kept on the instantiated wings; all others are stripped.</summary>
		private static readonly HashSet<string> KeptComponents = new HashSet<string>
		{
			"Transform", "Animator", "SkinnedMeshRenderer", "Cloth", "ParticleSystem", "ParticleSystemRenderer",
		};

		/// <summary>The player animator's "falling" parameter.</summary>
		private static readonly int FallingParam = Animator.StringToHash("falling");

		/// <summary>All live wings visuals.</summary>
		public static IReadOnlyList<WingsVisual> Instances => All;
		/// <summary>
		/// Filled in Awake and emptied in OnDestroy, so it holds the components that have awoken
		/// and not yet been destroyed.
		/// </summary>
		private static readonly List<WingsVisual> All = new List<WingsVisual>();

		private Player _player;
		private Transform _visual;
		private Animator _playerAnimator;
		private Transform _chest;

		private WingType _type;
		private GameObject _wings;
		/// <summary>
		/// Ids of types whose model could not be built; Update never tries these again for this
		/// player, while other types can still build.
		/// </summary>
		private readonly HashSet<string> _failedTypes = new HashSet<string>();
		private Transform _rootBone;
		private Transform[] _wingBones;
		private AnimationClip _flyClip;
		private AnimationClip _hoverClip;

		/// <summary>Every model bone under the root bone, in matching order, for pose blending.</summary>
		private Transform[] _bones;
		/// <summary>
		/// Local rotations and positions of the folded pose, index-matched to _bones; they stay
		/// null until a build succeeds, and ApplyPose then does nothing.
		/// </summary>
		private Quaternion[] _foldRot;
		private Vector3[] _foldPos;
		/// <summary>
		/// Grows without bound; Animate wraps it into the clip length with Mathf.Repeat.
		/// </summary>
		private float _clipTime;
		/// <summary>
		/// Playback factor from 0 to 1: it is 1 while flying and falls to 0 over FlapStopSeconds
		/// after landing; below 0.05 no flap effects are spawned.
		/// </summary>
		private float _flap = 1f;
		private float _horizontalSpeed;
		private bool _animFlying;
		/// <summary>
		/// 0 is the folded pose and 1 the sampled flight pose; it moves at 1/0.4 per second, so a
		/// full fold or spread takes 0.4 s.
		/// </summary>
		private float _foldBlend;
		/// <summary>
		/// Starts 10 s in the past so the legs count as released from the first frame.
		/// </summary>
		private float _lastAttackTime = -10f;
		/// <summary>
		/// Grow/shrink factor from 0 to 1; at 0 the wings object is inactive.
		/// </summary>
		private float _size;
		private SkinnedMeshRenderer[] _renderers;
		/// <summary>
		/// Last colour passed to ApplyColor, compared each frame so materials are only touched when
		/// the tint changes.
		/// </summary>
		private Color _appliedColor;
		/// <summary>
		/// Time and clip of the previous sampled frame, which PlayFlapSounds uses to find the
		/// events crossed since then.
		/// </summary>
		private float _lastSoundTime;
		private AnimationClip _lastSoundClip;
		private Cloth[] _cloths;
		private bool _clothRunning;
		/// <summary>Clips logged per wings type, once.</summary>
		private static readonly HashSet<string> ClipsLogged = new HashSet<string>();
		private Transform[] _legs;
		private Quaternion[] _legPose;
		/// <summary>
		/// Stays false until a leg pose is captured; until then UpdateLegs holds nothing.
		/// </summary>
		private bool _legPoseValid;
		/// <summary>
		/// Earliest time of the next Build attempt; attempts are spaced 2 s apart.
		/// </summary>
		private float _nextTry;

		public Player Owner => _player;

		private void Awake()
		{
			_player = GetComponent<Player>();
			All.Add(this);
		}

		private void OnDestroy()
		{
			All.Remove(this);
			// Destroys the per-renderer material copies as well as the wings, since copies made by
			// reading Renderer.materials are not freed with the object.
			DestroyWings();
		}

		private void DestroyWings()
		{
			if (_renderers != null)
			{
				foreach (SkinnedMeshRenderer r in _renderers)
				{
					if (r != null)
					{
						foreach (Material m in r.materials)
						{
							Destroy(m);
						}
					}
				}
			}
			if (_wings != null)
			{
				Destroy(_wings);
			}
			// Clearing _wings and _type makes the next Update build again.
			_wings = null;
			_renderers = null;
			_type = null;
			_cloths = null;
			_clothRunning = false;
		}

		private void Update()
		{
			if (_player == null)
			{
				return;
			}

			WingType wanted = WingsAccess.TypeOf(_player);
			// Types are compared by reference, so any other WingType instance triggers a rebuild,
			// even one with the same id.
			if (_wings != null && !ReferenceEquals(_type, wanted))
			{
				Log.Debug("Wings of " + _player.GetPlayerName() + ": switching " + _type.Id + " -> " + wanted.Id);
				DestroyWings();
			}
			if (_wings == null)
			{
				// The model lives in the item prefab, which isn't available until the scene's
				// prefabs have loaded — retry until then (per type separately, so the other type
				// can still build), and again whenever the shown wings change.
				if (!_failedTypes.Contains(wanted.Id) && Time.time >= _nextTry)
				{
					// Set before the attempt, so a Build that returns early (scene or visual not
					// ready) is tried again two seconds later, not every frame.
					_nextTry = Time.time + 2f;
					Log.Guard("WingsVisual.Build", () => Build(wanted));
				}
				// Nothing else runs on the frame of an attempt; freshly built wings start their
				// per-frame work on the next frame.
				return;
			}

			Color tint = WingsAccess.ColorOf(_player, _type);
			if (tint != _appliedColor)
			{
				ApplyColor(tint);
			}

			bool hasWings = WingsAccess.HasWings(_player);
			bool flying = hasWings && WingsAccess.IsFlying(_player);
			bool visible = hasWings && !_player.IsDead() &&
				(flying || PluginConfig.ShowWingsOnGround.Value);

			// A duration of 0 or less switches instantly.
			float seconds = visible ? PluginConfig.GrowSeconds.Value : PluginConfig.ShrinkSeconds.Value;
			// With GrowSeconds = 0.5 at 60 fps, each frame moves _size by (1/60)/0.5 ≈ 0.033, so
			// the wings are fully grown after 30 frames.
			_size = seconds <= 0f
				? (visible ? 1f : 0f)
				: Mathf.MoveTowards(_size, visible ? 1f : 0f, Time.deltaTime / seconds);
			// Death forces size 0 at once, whatever the shrink duration.
			if (_player.IsDead())
			{
				_size = 0f;
			}

			bool active = _size > 0f;
			// Every show or hide stops the cloth, so UpdateCloth restarts it from a cleared state
			// once the wings are fully grown again.
			if (_wings.activeSelf != active)
			{
				_wings.SetActive(active);
				_clothRunning = false;
				foreach (Cloth c in _cloths ?? Array.Empty<Cloth>())
				{
					c.enabled = false;
				}
				if (active)
				{
					// Start folded when wings are shown on the ground (if the option is on).
					_animFlying = false;
					// With the ground option on, the wings open from folded; without it they are
					// only shown in flight and start fully spread.
					_foldBlend = PluginConfig.ShowWingsOnGround.Value ? 0f : 1f;
					_flap = 1f;
				}
			}
			if (!active)
			{
				return;
			}

			UpdateCloth();

			// Track take-off and landing.
			if (flying != _animFlying)
			{
				_animFlying = flying;
				Log.Debug("Wings of " + _player.GetPlayerName() + ": " + (flying ? "take-off" : "landed"));
			}

			// Model playback: full speed while flying, ramping down to fold when landing.
			float stop = PluginConfig.FlapStopSeconds.Value;
			// With FlapStopSeconds = 2, _flap drops by deltaTime/2 each frame, so playback slows
			// from full speed to a stop over 2 s after landing.
			_flap = flying ? 1f : stop <= 0f ? 0f : Mathf.MoveTowards(_flap, 0f, Time.deltaTime / stop);
			if (flying)
			{
				Rigidbody rb = _player.GetComponent<Rigidbody>();
				// Only measured while flying; after landing the last value stays and keeps
				// choosing the clip in Animate.
				_horizontalSpeed = rb != null ? new Vector3(rb.linearVelocity.x, 0, rb.linearVelocity.z).magnitude : 0f;
			}
			// Clip time advances by FlapSpeed × _flap per second, so the motion slows smoothly and
			// freezes where _flap reaches 0.
			_clipTime += Time.deltaTime * _type.FlapSpeed.Value * _flap;
		}

		/// <summary>
		/// Samples the wings' own animation each frame. The Animator component is disabled on the
		/// instance, so Unity never advances this state machine — we sample the clip at the
		/// accumulated clip time, blended toward the folded pose while the fold blend is below 1.
		/// </summary>
		private void Animate()
		{
			// Without the ground option the wings are only visible in flight, so they are always
			// treated as spread.
			bool flying = _animFlying || !PluginConfig.ShowWingsOnGround.Value;

			// Blend toward wherever the player state wants us: 0 = folded, 1 = spread.
			_foldBlend = Mathf.MoveTowards(_foldBlend, flying ? 1f : 0f, Time.deltaTime / 0.4f);

			// Fully folded or no clip: the recorded fold pose is applied at full weight and
			// nothing is sampled.
			if (_foldBlend <= 0f || _flyClip == null)
			{
				ApplyPose(_foldRot, _foldPos, 1f);
				return;
			}

			// Above 1 unit/s of horizontal speed the fly clip plays, otherwise the hover clip,
			// which Build sets to the fly clip when none is found.
			AnimationClip clip = _horizontalSpeed > 1f || _hoverClip == null ? _flyClip : _hoverClip;
			float time = Mathf.Repeat(_clipTime, clip.length);
			clip.SampleAnimation(_wings, time);
			PlayFlapSounds(clip, time);

			if (_foldBlend < 1f)
			{
				// The clip is sampled first, then pulled toward the fold pose by 1 −
				// SmoothStep(blend): at blend 0.25 the weight is 1 − 0.156 ≈ 0.84, at 0.5 it is
				// 0.5.
				ApplyPose(_foldRot, _foldPos, 1f - Mathf.SmoothStep(0f, 1f, _foldBlend));
			}
		}

		/// <summary>
		/// Runs the wings' cloth once they're fully grown and stops it again while they shrink in
		/// flight. Restarting clears the transform motion (ClearTransformMotion) so the cloth
		/// starts from the current pose with no stretch.
		/// </summary>
		private void UpdateCloth()
		{
			if (_cloths == null || _cloths.Length == 0)
			{
				return;
			}
			// Cloth starts only at full size (>= 0.999); once running it stays on while grounded
			// even as the wings shrink, but stops as soon as the size is below full in flight.
			bool run = _size >= 0.999f || (!_animFlying && _clothRunning);
			if (run == _clothRunning)
			{
				return;
			}
			_clothRunning = run;
			foreach (Cloth c in _cloths)
			{
				if (c == null)
				{
					continue;
				}
				c.useGravity = _type.ClothGravity.Value;
				c.enabled = run;
				if (run)
				{
					c.ClearTransformMotion();
				}
			}
			Log.Debug("Wings of " + _player.GetPlayerName() + ": cloth " + (run ? "on" : "off") + " (" + _cloths.Length + ")");
		}

		/// <summary>
		/// Spawns the clip's "Effect" events whose time falls in the frames crossed since last
		/// call — including across the loop seam.
		/// </summary>
		private void PlayFlapSounds(AnimationClip clip, float time)
		{
			float prevTime = _lastSoundTime;
			AnimationClip prevClip = _lastSoundClip;
			_lastSoundTime = time;
			_lastSoundClip = clip;
			// The previous time and clip are stored before the early returns, so after a clip
			// switch or while effects are off, no backlog of events is spawned later.
			if (!PluginConfig.FlapSounds.Value || clip != prevClip || _flap < 0.05f || !_wings.activeSelf)
			{
				return;
			}
			foreach (AnimationEvent ev in clip.events)
			{
				if (ev.functionName != "Effect" || !(ev.objectReferenceParameter is GameObject fx))
				{
					continue;
				}
				// On a normal frame, prev 0.2 and now 0.3 fire events in (0.2, 0.3]; after a wrap
				// on a 1 s clip, prev 0.95 and now 0.05 fire events after 0.95 or at or before
				// 0.05.
				bool crossed = time >= prevTime ? ev.time > prevTime && ev.time <= time : ev.time > prevTime || ev.time <= time;
				if (crossed)
				{
					// Spawn at the chest bone, or at the visual if none was found.
					Transform anchor = _chest != null ? _chest : _visual;
					// The effect is not parented, so it stays where it was spawned as the player
					// moves on.
					Instantiate(fx, anchor.position, anchor.rotation);
				}
			}
		}

		/// <summary>
		/// Blends each bone's local transform toward the given pose by weight, where 1 snaps to it;
		/// rot and pos must be index-matched to _bones.
		/// </summary>
		private void ApplyPose(Quaternion[] rot, Vector3[] pos, float weight)
		{
			if (rot == null)
			{
				return;
			}
			for (int i = 0; i < _bones.Length; i++)
			{
				_bones[i].localRotation = Quaternion.Slerp(_bones[i].localRotation, rot[i], weight);
				_bones[i].localPosition = Vector3.Lerp(_bones[i].localPosition, pos[i], weight);
			}
		}

		/// <summary>
		/// Runs after Unity's animation update, so the legs are read and overridden after the
		/// animator has posed them this frame.
		/// </summary>
		private void LateUpdate()
		{
			if (_player == null)
			{
				return;
			}
			// Leg fix first, so the wings' pin below uses the player's final pose this frame.
			Log.Guard("WingsVisual.Legs", UpdateLegs);
			// The leg fix above runs even when there are no wings or they are hidden.
			if (_wings == null || !_wings.activeSelf)
			{
				return;
			}
			Log.Guard("WingsVisual.Animate", Animate);
			Log.Guard("WingsVisual.Pin", Pin);
		}

		/// <summary>
		/// Scales, turns and places the wings: the root bone is collapsed and the wing bones are
		/// scaled back up, then the wings are moved so the wing bones' centre sits at the chest
		/// plus the configured offset. Runs after Animate's pose sampling, so the measured wing
		/// position already reflects the current animation/blend pose.
		/// </summary>
		private void Pin()
		{
			Transform wings = _wings.transform;

			// Configured scale times the grow/shrink factor.
			wings.localScale = Vector3.one * (_type.Scale.Value * Mathf.SmoothStep(0f, 1f, _size));

			Quaternion visualRot = _visual.rotation;

			Vector3 defaults = PluginConfig.ParseVector(_type.DefaultRotation, Vector3.zero);
			// Each rotation uses its configured value, then the type's default, then zero.
			Quaternion folded = Quaternion.Euler(PluginConfig.ParseVector(_type.FoldedRotation.Value, defaults));
			Quaternion flaring = Quaternion.Euler(PluginConfig.ParseVector(_type.Rotation.Value, defaults));
			// The rotation is relative to the visual and eases from folded to configured with the
			// same fold blend that Animate uses.
			wings.rotation = visualRot * Quaternion.Slerp(folded, flaring, Mathf.SmoothStep(0f, 1f, _foldBlend));
			_rootBone.localScale = Vector3.one * Collapse;
			// Scale the wing bones back up so only the rest of the skeleton is collapsed.
			foreach (Transform b in _wingBones)
			{
				// A local scale of 1/0.001 = 1000 cancels the root's collapse for these bones.
				b.localScale = Vector3.one / Collapse;
			}
			Vector3 wingCentre = Vector3.zero;
			foreach (Transform b in _wingBones)
			{
				// World positions are read after the scale and rotation above, so the centre
				// reflects this frame's pose.
				wingCentre += b.position;
			}
			wingCentre /= _wingBones.Length;
			// Without a chest bone the anchor is 1.4 units above the visual's origin.
			Vector3 chestPos = _chest != null ? _chest.position : _visual.position + Vector3.up * 1.4f;
			Vector3 bodyOffset = PluginConfig.ParseVector(_type.Offset.Value, PluginConfig.ParseVector(_type.DefaultOffset, Vector3.zero));
			Vector3 target = chestPos + visualRot * bodyOffset;
			// Moving by the difference puts the wings' centre on the target without changing
			// rotation or scale.
			wings.position += target - wingCentre;
		}

		/// <summary>Applies a tint colour to all wings materials.</summary>
		private void ApplyColor(Color tint)
		{
			// Recorded even when there are no renderers, so Update does not reapply the same
			// colour every frame.
			_appliedColor = tint;
			if (_renderers == null)
			{
				return;
			}
			foreach (SkinnedMeshRenderer smr in _renderers)
			{
				// Reading materials gives per-renderer copies, which DestroyWings destroys later.
				foreach (Material m in smr.materials)
				{
					// Only set the properties the material has; others would log a warning.
					foreach (string prop in new[] { "_Color", "_BaseColor", "_TintColor" })
					{
						if (m.HasProperty(prop))
						{
							m.SetColor(prop, tint);
						}
					}
				}
			}
		}

		/// <summary>
		/// Keeps the legs steady while flying: the leg pose is captured while the animator has been
		/// "falling" without an attack for a while, and held whenever the player flies outside that
		/// steady state (during and shortly after attacks, or when not falling).
		/// </summary>
		private void UpdateLegs()
		{
			if (_legs == null || !PluginConfig.FallingLegsWhileAttacking.Value)
			{
				return;
			}

			bool falling = _playerAnimator.GetBool(FallingParam);
			// Any frame in an attack or with falling unset restarts the timer, so the pose counts
			// as steady only after 0.5 s of falling without an attack.
			if (_player.InAttack() || !falling)
			{
				_lastAttackTime = Time.time;
			}
			// Wait half a second before treating the pose as steady falling again.
			bool released = Time.time - _lastAttackTime > 0.5f;

			// Capture the steady falling pose; the local player only while off the ground.
			if (released && falling && (_player != Player.m_localPlayer || !_player.IsOnGround()))
			{
				// Captured on every steady frame, so the held pose is the most recent steady one.
				for (int i = 0; i < _legs.Length; i++)
				{
					_legPose[i] = _legs[i].localRotation;
				}
				_legPoseValid = true;
			}

			// Hold the captured pose while flying outside the steady state.
			if (WingsAccess.IsFlying(_player) && !released && _legPoseValid)
			{
				// Overwrites the animator's leg rotations for this frame only; the animator poses
				// them again next frame.
				for (int i = 0; i < _legs.Length; i++)
				{
					_legs[i].localRotation = _legPose[i];
				}
			}
		}

		/// <summary>
		/// Any early return leaves _wings null, so Update tries again after two seconds, while a
		/// missing or malformed model adds the type to _failedTypes and ends the attempts for it.
		/// </summary>
		private void Build(WingType type)
		{
			if (ZNetScene.instance == null)
			{
				return;
			}
			GameObject visual = VisualField(_player);
			_playerAnimator = AnimatorField(_player);
			if (visual == null || _playerAnimator == null)
			{
				return;
			}
			_visual = visual.transform;
			// Bone discovery stays independent of the model: legs/chest fixes may work even when
			// the wings model is missing.
			if (_legs == null)
			{
				FindPlayerBones();
			}

			GameObject prefab = ZNetScene.instance.GetPrefab(type.Prefab);
			// ModelPath is a path below the prefab root, in the form Transform.Find takes.
			Transform source = prefab != null ? prefab.transform.Find(type.ModelPath) : null;
			if (source == null)
			{
				_failedTypes.Add(type.Id);
				Log.Error(type.DisplayName + " model (" + type.Prefab + "/" + type.ModelPath + ") not found; no " + type.DisplayName + " wings.");
				return;
			}

			// Instantiate under an inactive holder so none of the copy's Awake/OnEnable can run
			// before the components below are stripped and set up.
			GameObject holder = new GameObject("DontShoot_WingsHolder");
			holder.SetActive(false);
			GameObject wings = Instantiate(source.gameObject, holder.transform, false);
			wings.name = "DontShoot_Wings_" + type.Id;

			// Strip every component but the kept types; particle systems survive only on the
			// objects listed in the type's effects. Several passes, since some components can
			// only be removed once those depending on them are gone.
			HashSet<string> effects = new HashSet<string>((type.Effects.Value ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0));
			for (int pass = 0; pass < 3; pass++)
			{
				foreach (Component c in wings.GetComponentsInChildren<Component>(true))
				{
					if (c == null)
					{
						continue;
					}
					string typeName = c.GetType().Name;
					bool particle = typeName == "ParticleSystem" || typeName == "ParticleSystemRenderer";
					if (!KeptComponents.Contains(typeName) || (particle && !effects.Contains(c.gameObject.name)))
					{
						// A removal that throws is ignored here and tried again in the next pass.
						try { DestroyImmediate(c); } catch { }
					}
				}
			}
			SkinnedMeshRenderer[] smrs = wings.GetComponentsInChildren<SkinnedMeshRenderer>(true);
			foreach (SkinnedMeshRenderer smr in smrs)
			{
				// Only renderers with a mesh and a name listed by the type are shown; the others
				// remain on the copy, hidden.
				smr.enabled = smr.sharedMesh != null && type.Renderers.Contains(smr.name);
				// Keep the renderers updated even when their bounds leave the camera view.
				smr.updateWhenOffscreen = true;
			}
			_renderers = smrs.Where(r => r.enabled).ToArray();
			var animator = wings.GetComponent<Animator>();
			_rootBone = FindDeep(wings.transform, type.RootBone);
			_wingBones = type.WingBones.Select(n => FindDeep(wings.transform, n)).ToArray();
			// Any missing renderer, animator or bone fails the type for good and destroys the
			// copy.
			if (_renderers.Length == 0 || animator == null || _rootBone == null || _wingBones.Any(b => b == null))
			{
				// Without the root bone there is nothing to collapse, and without the wing bones
				// no placement target.
				_failedTypes.Add(type.Id);
				Log.Error(type.DisplayName + " model is not as expected (renderers=" + _renderers.Length +
					" animator=" + (animator != null) + " root=" + (_rootBone != null) +
					" wingBones=" + string.Join("/", _wingBones.Select(b => b != null)) + "); no " + type.DisplayName + " wings.");
				Destroy(holder);
				Destroy(wings);
				_renderers = null;
				return;
			}
			// Move the instanced copy onto the player's layer; particle objects keep their own.
			int layer = _playerAnimator.gameObject.layer;
			foreach (Transform t in wings.GetComponentsInChildren<Transform>(true))
			{
				if (t.GetComponent<ParticleSystem>() == null)
				{
					t.gameObject.layer = layer;
				}
			}
			// Cloth on hidden renderers would only cost simulation; drop it.
			foreach (Cloth cloth in wings.GetComponentsInChildren<Cloth>(true)
				.Where(c => !c.GetComponent<SkinnedMeshRenderer>().enabled).ToArray())
			{
				DestroyImmediate(cloth);
			}
			// Collected after the cloth on hidden renderers is gone, so only visible cloth is
			// simulated.
			_cloths = wings.GetComponentsInChildren<Cloth>(true);
			foreach (Cloth c in _cloths)
			{
				// Drop the cloth's colliders.
				c.capsuleColliders = Array.Empty<CapsuleCollider>();
				c.sphereColliders = Array.Empty<ClothSphereColliderPair>();
				c.useGravity = type.ClothGravity.Value;
				// Disabled until the wings are fully out — see UpdateCloth.
				c.enabled = false;
			}
			// With worldPositionStays false the copy keeps its local transform, now relative to
			// the visual; Pin corrects its placement every frame.
			wings.transform.SetParent(_visual, false);

			AnimationClip[] clips = animator.runtimeAnimatorController != null
				? animator.runtimeAnimatorController.animationClips
				: Array.Empty<AnimationClip>();
			// The configured clip wins, then the type's default, then (for flight) any clip.
			_flyClip = clips.FirstOrDefault(c => c != null && c.name == type.FlightClip.Value) ??
				clips.FirstOrDefault(c => c != null && c.name == type.DefaultFlightClip) ??
				clips.FirstOrDefault(c => c != null);
			_hoverClip = clips.FirstOrDefault(c => c != null && c.name == type.HoverClip.Value) ??
				clips.FirstOrDefault(c => c != null && c.name == type.DefaultHoverClip) ?? _flyClip;
			// Without a folded clip the model's bind pose serves as the folded pose.
			AnimationClip folded = clips.FirstOrDefault(c => c != null && c.name == type.FoldedClip.Value) ??
				clips.FirstOrDefault(c => c != null && c.name == type.DefaultFoldedClip);

			// The wings' Animator stays off; Animate samples the clips by hand.
			animator.enabled = false;
			// Includes the root bone itself; _bones and both pose arrays are built from this one
			// array, so they share its order.
			var bones = _rootBone.GetComponentsInChildren<Transform>(true);

			// Record the folded pose, sampled from the folded clip if there is one.
			if (folded != null)
			{
				// Sampling poses the copy's bones; the clamp keeps the configured time inside the
				// clip.
				folded.SampleAnimation(wings, Mathf.Clamp(type.FoldedClipTime.Value, 0f, folded.length));
			}
			_bones = bones;
			// Taken from the bones' current local values: the sampled folded clip, or the copy's
			// pose as instantiated when there is none.
			_foldRot = bones.Select(b => b.localRotation).ToArray();
			_foldPos = bones.Select(b => b.localPosition).ToArray();

			if (ClipsLogged.Add(type.Id))
			{
				Log.Info(type.DisplayName + " clips: " + string.Join(", ", clips.Where(c => c != null).Select(c => c.name + " (" + c.length.ToString("0.##") + "s)")) +
					"; using fly=" + (_flyClip?.name ?? "none") + ", hover=" + (_hoverClip?.name ?? "none") + ", folded=" + (folded != null ? folded.name : "none (bind pose)"));
			}

			// The wings were already reparented to the visual, so destroying the setup holder
			// leaves them in place.
			Destroy(holder);
			_type = type;
			_wings = wings;
			_size = 0f;
			// A colour no tint can equal, so the first Update always applies the tint.
			_appliedColor = new Color(-1f, -1f, -1f, -1f);
			// Starts inactive at size 0; Update activates it once the size grows above 0.
			wings.SetActive(false);
			Log.Debug(type.DisplayName + " wings built for " + _player.GetPlayerName() + ": renderers " +
				string.Join(", ", _renderers.Select(r => r.name)) + ", " +
				"chest bone " + (_chest != null ? _chest.name : "none") +
				", legs " + (_legs != null ? _legs.Length : 0) + ", " + _bones.Length + " model bones");
		}

		/// <summary>
		/// First transform with the given name under parent (parent included), depth-first.
		/// </summary>
		public static Transform FindDeep(Transform parent, string name)
		{
			// Includes inactive objects; with duplicate names the first in this order wins, and
			// null means no match.
			foreach (Transform t in parent.GetComponentsInChildren<Transform>(true))
			{
				if (t.name == name)
				{
					return t;
				}
			}
			return null;
		}

		/// <summary>One-liner for the wings diagnostics command.</summary>
		public string Describe()
		{
			if (_wings == null)
			{
				// Without wings, reports either the failed types or that no build has succeeded
				// yet.
				return _failedTypes.Count > 0 ? "build failed for " + string.Join(", ", _failedTypes) + " (see errors above)" : "not built yet";
			}
			return "type=" + _type.Id +
				" active=" + _wings.activeSelf + " size=" + _size.ToString("0.##") +
				" animFlying=" + _animFlying +
				" chest=" + (_chest != null ? _chest.name : "none") + " legs=" + (_legs != null ? _legs.Length : 0) +
				" clips fly=" + (_flyClip?.name ?? "none") + " hover=" + (_hoverClip?.name ?? "none") +
				" scale=" + _type.Scale.Value.ToString("0.##") + " offset=(" + _type.Offset.Value + ") rotation=(" + _type.Rotation.Value + ")" +
				" color=#" + ColorUtility.ToHtmlStringRGBA(_appliedColor);
		}

	}
}
