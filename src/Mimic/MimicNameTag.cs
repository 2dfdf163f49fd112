/*
 * Shows the mimic's floating name label, built from WorldSpaceUIParent's player-name prefab and
 * moved under that UI. Each frame, through MimicGuard, Tick checks every 0.25 s whether names are
 * allowed and whether the camera sees the mimic's target collider without anything in the way.
 * About a second of looking fades the text in; otherwise it fades out. The label follows the head
 * horizontally at body-root height plus a smoothed head offset, and its font shrinks with camera
 * distance. It destroys itself when any followed reference is gone or the guard has disabled
 * features.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace evderix.Mimic
{
    /// <summary>
    /// 頭上に浮いているプレイヤーの名前（WorldSpaceUIParent のプレハブの流用）。
    /// 見られていると名前が浮かんでくる処理で、判定の対象は本人ではなくこの想像プレハブのコライダー
    /// </summary>
    internal sealed class MimicNameTag : MonoBehaviour
    {
        /// <summary>
        /// How often the look test runs, and how much looking time each successful test adds.
        /// </summary>
        private const float CheckInterval = 0.25f;
        private const float CastRadius = 0.25f;
        private const float CastDistance = 15f;

        private MimicBrain _brain;
        private Transform _head;
        private Transform _bodyRoot;
        private Collider _target;
        private TextMeshProUGUI _text;
        private RectTransform _rect;

        private float _checkTimer;
        /// <summary>
        /// Time left to show the text; refreshed to 0.5 s while the target keeps being looked at.
        /// </summary>
        private float _showTimer;
        /// <summary>
        /// Looking time built up from successful tests; cleared if no test succeeds for 0.5 s.
        /// </summary>
        private float _showTimeTotal;
        private float _showTimeTotalResetTimer;

        private Vector3 _followTarget;
        private float _followTargetY;
        /// <summary>
        /// Cached delegate, so Update does not create a new delegate each frame.
        /// </summary>
        private System.Action _tick;

        // プレハブは非アクティブな入れ物の下で複製し、WorldSpaceUIChild を外してから使う
        public static MimicNameTag Create(
            MimicBrain brain, string playerName, Transform head, Transform bodyRoot, Collider target)
        {
            WorldSpaceUIParent ui = WorldSpaceUIParent.instance;
            if (ui == null || ui.playerNamePrefab == null)
                return null;

            // Because the holder is inactive, the clone's scripts do not get Awake before
            // WorldSpaceUIChild is stripped.
            GameObject holder = new GameObject("TagHolder");
            holder.SetActive(false);

            GameObject clone = Instantiate(ui.playerNamePrefab, holder.transform);

            // テキストは WorldSpaceUIPlayerName から、無ければ子から取る
            WorldSpaceUIPlayerName component = clone.GetComponent<WorldSpaceUIPlayerName>();
            TextMeshProUGUI text = component != null ? component.text : null;
            if (text == null)
                text = clone.GetComponentInChildren<TextMeshProUGUI>(true);

            // DestroyImmediate finishes the removal before the clone leaves the inactive holder.
            foreach (WorldSpaceUIChild child in clone.GetComponentsInChildren<WorldSpaceUIChild>(true))
                Object.DestroyImmediate(child);

            RectTransform rect = clone.GetComponent<RectTransform>();
            if (text == null || rect == null)
            {
                // Destroying the holder also destroys the clone under it.
                Destroy(holder);
                return null;
            }

            clone.name = "Tag";
            text.text = playerName;
            // Alpha 0, so the tag starts hidden until Show has been triggered.
            text.color = new Color(1f, 1f, 1f, 0f);

            // The clone is moved out of the holder first, so destroying the holder below leaves it
            // alive.
            clone.transform.SetParent(ui.transform, false);
            clone.transform.localPosition = Vector3.zero;
            clone.transform.localRotation = Quaternion.identity;

            Destroy(holder);

            MimicNameTag tag = clone.AddComponent<MimicNameTag>();
            tag._brain = brain;
            tag._head = head;
            tag._bodyRoot = bodyRoot;
            tag._target = target;
            tag._text = text;
            tag._rect = rect;

            // Starting the smoothed values at their current targets stops the first frames from
            // sliding in from the origin.
            tag._followTarget = FollowPoint(head, bodyRoot);
            tag._followTargetY = head.position.y - bodyRoot.position.y + 0.35f;

            return tag;
        }

        private void Awake()
        {
            _tick = Tick;
        }

        private void Update()
        {
            // ガードで無効化されたらタグも片付ける
            if (MimicGuard.Disabled)
            {
                Destroy(gameObject);
                return;
            }

            MimicGuard.Run("name tag", _tick);
        }

        private void Tick()
        {
            // Losing any followed object ends the tag for good.
            if (_brain == null || _head == null || _bodyRoot == null || _target == null)
            {
                Destroy(gameObject);
                return;
            }

            float deltaTime = Time.deltaTime;

            // The timer starts at 0, so the first test runs on the first frame.
            _checkTimer -= deltaTime;
            if (_checkTimer <= 0f)
            {
                _checkTimer = CheckInterval;

                if (Allowed() && Looked())
                    Show();
            }

            // If no successful test refreshes this within 0.5 s, the built-up looking time drops
            // back to 0.
            if (_showTimeTotalResetTimer > 0f)
            {
                _showTimeTotalResetTimer -= deltaTime;
                if (_showTimeTotalResetTimer <= 0f)
                    _showTimeTotal = 0f;
            }

            // Fades out fast (rate 20) while spectating or when the show time has run out;
            // otherwise fades toward half alpha at rate 5.
            if (SpectateCamera.instance != null || _showTimer <= 0f)
                _text.color = Color.Lerp(_text.color, new Color(1f, 1f, 1f, 0f), deltaTime * 20f);
            else
            {
                _showTimer -= deltaTime;
                _text.color = Color.Lerp(_text.color, new Color(1f, 1f, 1f, 0.5f), deltaTime * 5f);
            }

            _followTarget = Vector3.Lerp(_followTarget, FollowPoint(_head, _bodyRoot), deltaTime * 30f);
            float height = _head.position.y - _bodyRoot.position.y + 0.35f;
            // A height change over 0.2 is followed fast (rate 20); smaller ones, such as small
            // bobbing, follow slowly (rate 3).
            float heightSpeed = Mathf.Abs(_followTargetY - height) > 0.2f ? 20f : 3f;
            _followTargetY = Mathf.Lerp(_followTargetY, height, deltaTime * heightSpeed);

            Place();
        }

        // 見られ続けた時間が溜まったら表示する
        private void Show()
        {
            // Tests every 0.25 s at 0, 0.25, 0.5 and 0.75 s bring the total to 1, so the text
            // appears after four successes in a row.
            _showTimeTotal += CheckInterval;
            _showTimeTotalResetTimer = 0.5f;
            if (_showTimeTotal >= 1f)
                _showTimer = 0.5f;
        }

        private static bool Allowed()
        {
            // Names show only in the main game state, with the map closed and the player-names
            // setting on.
            if (GameDirector.instance == null || GameDirector.instance.currentState != GameDirector.gameState.Main)
                return false;

            if (Map.Instance != null && Map.Instance.Active)
                return false;

            return GameplayManager.instance != null && GameplayManager.instance.playerNames;
        }

        // カメラから球を飛ばし、想像プレハブのコライダーに当たって間を遮るものが無ければ見られている
        private bool Looked()
        {
            Camera camera = Camera.main;
            if (camera == null)
                return false;

            Vector3 from = camera.transform.position;
            // The sphere cast only hits colliders on the target's own layer.
            LayerMask target = 1 << _target.gameObject.layer;

            RaycastHit[] hits = Physics.SphereCastAll(
                from, CastRadius, camera.transform.forward, CastDistance, target, QueryTriggerInteraction.Collide);

            foreach (RaycastHit hit in hits)
            {
                if (hit.collider != _target)
                    continue;

                // Colliders already inside the sphere at the start report distance 0 and a zero
                // point, so the bounds center is used instead.
                Vector3 hitPoint = hit.distance <= 0f && hit.point == Vector3.zero
                                 ? _target.bounds.center
                                 : hit.point;

                Vector3 toCamera = from - hitPoint;
                // Only vision obstructions block the line back to the camera; players and the
                // target's layer are left out.
                LayerMask mask = SemiFunc.LayerMaskGetVisionObstruct()
                               & ~LayerMask.GetMask("Player")
                               & ~(1 << _target.gameObject.layer);

                // One unblocked hit on the target is enough.
                if (!Physics.Raycast(hitPoint, toCamera, toCamera.magnitude, mask, QueryTriggerInteraction.Collide))
                    return true;
            }

            return false;
        }

        private static Vector3 FollowPoint(Transform head, Transform bodyRoot)
        {
            Vector3 point = head.position;
            point.y = bodyRoot.position.y;
            return point;
        }

        private void Place()
        {
            Vector3 pos = _followTarget + Vector3.up * _followTargetY;

            _rect.anchoredPosition = SemiFunc.UIWorldToCanvasPosition(pos);

            Camera camera = Camera.main;
            if (camera != null)
                _text.fontSize = 20f - Vector3.Distance(pos, camera.transform.position);
        }
    }
}
