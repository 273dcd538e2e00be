/*
 * Builds and maintains numbered profile tabs cloned from a passport button and attached beside the
 * passport page. The runner calls Tick every frame. Tick binds to the current passport manager and
 * rebuilds when the manager or the configured slot count changes. It shows the tabs only while the
 * passport is open and refreshes the worn-profile highlight every quarter second. A left click
 * asks the shared applier to apply a stored profile and records the slot when the applier's
 * callback fires. A right click saves the current outfit, or clears the slot when Shift is held,
 * through a small confirmation panel when ConfirmOverwrite is on.
 */
using System.Collections.Generic;
using System.Linq;
using QuickWardrobe.Game;
using QuickWardrobe.Profiles;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace QuickWardrobe.UI
{
    /// <summary>
    /// The profile tabs: small vertical buttons numbered 1..N pinned to the left edge of the passport page.
    /// They are clones of one of the game's own passport buttons, stripped to a plain number.
    /// </summary>
    internal sealed class PassportProfileTabs
    {
        /// <summary>
        /// Width and height of each tab before TabScale; the root's width is this times TabScale.
        /// </summary>
        private const float CosmeticButtonSize = 60f; // passport UI units

        private readonly ProfileApplier applier;
        private readonly ProfileStore store;

        private PassportManager boundManager;
        /// <summary>
        /// Set when the page or template button cannot be found; it blocks further build attempts
        /// until Unbind resets it.
        /// </summary>
        private bool buildFailed;

        private RectTransform root;
        private readonly List<SlotView> views = new List<SlotView>();
        private TextMeshProUGUI status;

        private RectTransform confirmPanel;
        private TextMeshProUGUI confirmText;
        /// <summary>
        /// Action waiting on the confirmation panel; HideConfirm clears it, so a hidden panel never
        /// carries a stale action.
        /// </summary>
        private System.Action confirmAction;

        private float statusUntil;
        /// <summary>
        /// Unscaled time of the next allowed refresh; setting it to 0 forces a refresh on the next
        /// Tick.
        /// </summary>
        private float nextRefresh;
        private int builtSlotCount;

        private TMP_FontAsset font;
        /// <summary>
        /// Fallback colours; Build replaces them with the game's own colours when it finds them.
        /// </summary>
        private Color textColor = new Color(0.2f, 0.16f, 0.12f);
        private Color activeBorder = new Color(0.9f, 0.45f, 0.1f);
        private Color inactiveBorder = new Color(0.35f, 0.3f, 0.25f);
        private Color paper = new Color(0.96f, 0.93f, 0.85f);

        internal PassportProfileTabs(ProfileApplier applier, ProfileStore store)
        {
            this.applier = applier;
            this.store = store;
        }

        internal void Tick()
        {
            // With no passport manager, for example in a scene without one, the UI is torn down.
            var pm = PassportManager.instance;
            if (pm == null)
            {
                Unbind();
                return;
            }

            // Example: changing SlotCount from 5 to 3 while bound makes the counts differ, so the
            // old tabs are destroyed and three new ones are built in this same Tick.
            if (pm != boundManager || builtSlotCount != Plugin.SlotCount.Value)
            {
                Unbind();
                boundManager = pm;
            }

            if (root == null)
            {
                // A failed build is not retried each frame; only a new manager or slot count
                // clears the flag through Unbind.
                if (buildFailed) return;
                Build(pm);
                if (root == null) return;
            }

            bool open = pm.isOpen;
            // Acts only when the open state changes. It dismisses any pending confirmation and, on
            // opening, refreshes at once instead of waiting up to 0.25 s.
            if (root.gameObject.activeSelf != open)
            {
                root.gameObject.SetActive(open);
                HideConfirm();
                if (open) nextRefresh = 0f;
            }
            if (!open) return;

            float now = Time.unscaledTime;
            if (now >= nextRefresh)
            {
                // Throttles Refresh: a tick at 10.0 s refreshes, and ticks before 10.25 s skip it.
                nextRefresh = now + 0.25f;
                Refresh();
            }
            // Empties the status line once its display time has passed.
            if (status != null && status.text.Length > 0 && now >= statusUntil) status.text = "";
        }

        private void Unbind()
        {
            // Destroy takes effect at the end of the frame, but root is nulled now, so a rebuild
            // in the same Tick starts fresh.
            if (root != null) Object.Destroy(root.gameObject);
            root = null;
            views.Clear();
            status = null;
            confirmPanel = null;
            confirmText = null;
            confirmAction = null;
            boundManager = null;
            buildFailed = false;
        }

        private static RectTransform FindPassportPage(PassportManager pm)
        {
            // The first non-null passport button serves as the anchor; the chosen page must
            // contain it.
            var anchor = pm.buttons?.FirstOrDefault(b => b != null)?.transform;
            if (anchor == null || pm.uiObject == null) return null;

            // Normal case: the page is a fixed child of the passport UI ("Canvas/Panel/Panel" in the prefab).
            var page = pm.uiObject.transform.Find("Canvas/Panel/Panel");
            // The fixed path is used only if it really holds the buttons, which guards against a
            // same-named but unrelated object.
            if (page != null && anchor.IsChildOf(page)) return page as RectTransform;

            // Fallback: attach to the parent of the outermost Mask below the canvas.
            Transform below = null;
            // Walks up from the anchor until it reaches a Canvas. Each Mask found overwrites
            // below, so below ends as the Mask highest in the hierarchy, and the tabs attach to
            // its parent.
            for (var t = anchor.parent; t != null && t.GetComponent<Canvas>() == null; t = t.parent)
                if (t.GetComponent<Mask>() != null) below = t;
            if (below?.parent is RectTransform rt)
            {
                Plugin.Log.LogWarning($"Passport page not at the expected path; attaching tabs to '{rt.name}' instead.");
                return rt;
            }
            return null;
        }

        private void Build(PassportManager pm)
        {
            // Recorded before the failure check so that a failed build still matches the config;
            // otherwise Tick would unbind and retry, logging a warning, every frame.
            builtSlotCount = Plugin.SlotCount.Value;

            var page = FindPassportPage(pm);
            var template = pm.buttons?.FirstOrDefault(b => b != null);
            if (page == null || template == null)
            {
                buildFailed = true;
                Plugin.Log.LogWarning("Could not locate the passport page; profile tabs are unavailable in this scene.");
                return;
            }

            // Borrow the game's own colours and font so the tabs match the passport.
            if (pm.nameText != null)
            {
                font = pm.nameText.font;
                textColor = pm.nameText.color;
            }
            activeBorder = pm.activeBorderColor;
            inactiveBorder = pm.inactiveBorderColor;
            var bg = page.Find("BG")?.GetComponent<Graphic>();
            // The page background's alpha is forced to 1 so the confirmation panel is opaque.
            if (bg != null) paper = new Color(bg.color.r, bg.color.g, bg.color.b, 1f);

            var rootGo = new GameObject("QuickWardrobe_ProfileTabs", typeof(RectTransform));
            root = (RectTransform)rootGo.transform;
            root.SetParent(page, false);
            // Anchored at the middle of the page's left edge with the pivot on the root's right
            // side, so a negative x in ApplyLayout moves the tabs left of the page. Example:
            // TabOffsetX 30 puts their right edge 30 units out.
            root.anchorMin = root.anchorMax = new Vector2(0f, 0.5f);
            root.pivot = new Vector2(1f, 0.5f);

            // Tabs are numbered 1..N in order, so views[i].Slot equals i + 1; Ask relies on this
            // when it indexes views[slot - 1].
            for (int i = 0; i < builtSlotCount; i++)
                views.Add(CreateSlot(template, i + 1));

            // The status text hangs below the bottom-right corner of the tab column.
            status = NewText(root, "Status", 20f, TextAlignmentOptions.TopRight);
            var st = status.rectTransform;
            st.anchorMin = st.anchorMax = new Vector2(1f, 0f);
            st.pivot = new Vector2(1f, 1f);
            st.anchoredPosition = new Vector2(0f, -6f);
            st.sizeDelta = new Vector2(300f, 80f);
            status.text = "";

            CreateConfirmPanel();
            ApplyLayout();
            // The root starts hidden; on the next Tick, if the passport is open, the state
            // mismatch activates it and forces a refresh.
            rootGo.SetActive(false);

            Plugin.Log.LogInfo($"Profile tabs attached to passport page '{GetPath(page)}'.");
        }

        private SlotView CreateSlot(PassportButton template, int slot)
        {
            var go = Object.Instantiate(template.gameObject, root, false);
            go.name = "ProfileButton" + slot;
            go.SetActive(true);

            var pb = go.GetComponent<PassportButton>();
            Image border = pb != null ? pb.border : null;
            if (pb != null)
            {
                // The icons are hidden and the cloned PassportButton component is disabled, but
                // its border image is kept for highlighting.
                if (pb.icon != null) pb.icon.gameObject.SetActive(false);
                if (pb.lockedIcon != null) pb.lockedIcon.gameObject.SetActive(false);
                pb.enabled = false;
            }

            var unityButton = go.GetComponent<Button>();
            if (unityButton != null)
            {
                // A new event replaces any click listeners copied from the template, so a click
                // only reaches OnLeftClick.
                unityButton.onClick = new Button.ButtonClickedEvent();
                unityButton.onClick.AddListener(() => OnLeftClick(slot));
                unityButton.interactable = true;
            }
            // Right clicks go through SlotClickRelay, because the Button's onClick does not tell
            // which mouse button was used.
            go.AddComponent<SlotClickRelay>().Init(slot, OnRightClick);

            var rt = (RectTransform)go.transform;
            // Each tab is anchored to the top centre of the root; ApplyLayout then places them
            // downward from the top.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(CosmeticButtonSize, CosmeticButtonSize);

            // Strip the cosmetic icon down to a bare number.
            var box = go.transform.Find("Box") ?? go.transform;
            var label = NewText(box, "Number", 34f, TextAlignmentOptions.Center);
            label.rectTransform.anchorMin = Vector2.zero;
            label.rectTransform.anchorMax = Vector2.one;
            label.rectTransform.sizeDelta = Vector2.zero;
            label.text = slot.ToString();

            return new SlotView { Slot = slot, Rect = rt, Border = border, Label = label };
        }

        private void CreateConfirmPanel()
        {
            var go = new GameObject("Confirm", typeof(RectTransform));
            confirmPanel = (RectTransform)go.transform;
            confirmPanel.SetParent(root, false);
            confirmPanel.anchorMin = confirmPanel.anchorMax = new Vector2(0f, 1f);
            confirmPanel.pivot = new Vector2(1f, 0.5f);
            confirmPanel.sizeDelta = new Vector2(250f, 96f);
            go.AddComponent<Image>().color = paper;
            var edge = go.AddComponent<Outline>();
            edge.effectColor = inactiveBorder;
            edge.effectDistance = new Vector2(2f, -2f);

            confirmText = NewText(confirmPanel, "Question", 22f, TextAlignmentOptions.Center);
            var ct = confirmText.rectTransform;
            ct.anchorMin = new Vector2(0f, 0.5f);
            ct.anchorMax = new Vector2(1f, 1f);
            ct.offsetMin = new Vector2(8f, 0f);
            ct.offsetMax = new Vector2(-8f, -4f);

            // The action is copied before HideConfirm nulls it and only then invoked.
            NewTextButton(confirmPanel, "Confirm", activeBorder, new Vector2(0.27f, 0.27f), () =>
            {
                var action = confirmAction;
                HideConfirm();
                action?.Invoke();
            });
            NewTextButton(confirmPanel, "Cancel", inactiveBorder, new Vector2(0.73f, 0.27f), HideConfirm);

            go.SetActive(false);
        }

        private void ApplyLayout()
        {
            float spacing = Plugin.TabSpacing.Value;
            float s = Plugin.TabScale.Value;
            // Example with defaults: 5 tabs, spacing 54 and scale 0.8 give a root 48 wide and 270
            // tall, with tab centres at y -27, -81, ... -243.
            root.anchoredPosition = new Vector2(-Plugin.TabOffsetX.Value, Plugin.TabOffsetY.Value);
            root.sizeDelta = new Vector2(CosmeticButtonSize * s, spacing * views.Count);
            for (int i = 0; i < views.Count; i++)
                views[i].Rect.anchoredPosition = new Vector2(0f, -spacing * (i + 0.5f));
        }

        private void Refresh()
        {
            // Layout is redone on every refresh, so UI config changes apply while the passport is
            // open.
            ApplyLayout();

            var data = CosmeticSlots.GetLocalData();
            var cust = CosmeticSlots.GetCustomization();

            // Highlight the tab matching what the character currently wears (remembered slot first).
            int wornSlot = 0;
            // The remembered slot wins if it is in range and still worn; otherwise the lowest worn
            // slot is used, and 0 means no tab is highlighted. Example: slots 2 and 4 match and
            // slot 4 was applied last, so tab 4 lights up.
            int remembered = store.LastAppliedSlot;
            if (remembered > 0 && remembered <= views.Count && CosmeticSlots.IsWorn(store.Get(remembered), data, cust))
                wornSlot = remembered;
            for (int s = 1; wornSlot == 0 && s <= views.Count; s++)
                if (CosmeticSlots.IsWorn(store.Get(s), data, cust))
                    wornSlot = s;

            float scale = Plugin.TabScale.Value;
            foreach (var view in views)
            {
                var profile = store.Get(view.Slot);
                bool empty = profile == null;
                bool active = view.Slot == wornSlot;

                // Empty slots show their number with a small dash, drawn at 35% opacity.
                view.Label.text = empty ? $"{view.Slot}<size=55%> -</size>" : view.Slot.ToString();
                var lc = textColor;
                lc.a = empty ? 0.35f : 1f;
                view.Label.color = lc;
                view.Label.fontStyle = active ? FontStyles.Bold : FontStyles.Normal;

                if (view.Border != null) view.Border.color = active ? activeBorder : inactiveBorder;
                // The active tab is drawn 10% larger, for example 0.88 instead of 0.8.
                view.Rect.localScale = Vector3.one * (active ? scale * 1.1f : scale);
            }
        }

        private void ShowStatus(string text, float seconds = 3.5f)
        {
            if (status == null) return;
            status.text = text;
            statusUntil = Time.unscaledTime + seconds;
        }

        private void Ask(int slot, string question, System.Action onConfirm)
        {
            // With confirmation turned off, the action runs immediately and the panel never opens.
            if (!Plugin.ConfirmOverwrite.Value) { onConfirm(); return; }
            confirmAction = onConfirm;
            confirmText.text = question;
            // The panel lines up with the clicked tab; callers must pass a slot from 1 to the tab
            // count.
            float y = views[slot - 1].Rect.anchoredPosition.y;
            confirmPanel.anchoredPosition = new Vector2(-12f, y);
            confirmPanel.gameObject.SetActive(true);
        }

        private void HideConfirm()
        {
            confirmAction = null;
            if (confirmPanel != null) confirmPanel.gameObject.SetActive(false);
        }

        // --- left click: apply; right click: save / overwrite / clear -------

        private void OnLeftClick(int slot)
        {
            // Any left click dismisses a pending question; clicks are ignored while an apply is in
            // progress.
            HideConfirm();
            if (applier.IsBusy) return;

            var profile = store.Get(slot);
            if (profile == null)
            {
                ShowStatus($"Profile {slot} is empty.\nRight-click to save your current outfit.");
                return;
            }
            ShowStatus($"Applying Profile {slot}...", 3.5f);
            // When the applier's callback fires, the slot is recorded as last applied, a summary
            // shows for 5 s, and the highlight refreshes on the next Tick.
            applier.Apply(profile, results =>
            {
                store.MarkApplied(slot);
                ShowStatus(Summarize(slot, results), 5f);
                nextRefresh = 0f;
            });
        }

        private void OnRightClick(int slot)
        {
            // The range check comes before Ask, which indexes views by slot.
            if (applier.IsBusy || slot < 1 || slot > views.Count) return;
            HideConfirm();
            // Shift is read when the click happens; with no keyboard present it counts as not
            // held, so the click saves.
            bool shift = Keyboard.current != null && Keyboard.current.shiftKey.isPressed;
            var existing = store.Get(slot);

            if (shift)
            {
                if (existing == null)
                {
                    ShowStatus($"Profile {slot} is already empty.");
                    return;
                }
                Ask(slot, $"Clear Profile {slot}?", () => ClearSlot(slot));
                return;
            }

            // Saving into an empty slot needs no confirmation; only overwriting asks.
            if (existing != null)
                Ask(slot, $"Overwrite Profile {slot}?", () => SaveSlot(slot));
            else
                SaveSlot(slot);
        }

        private void SaveSlot(int slot)
        {
            var saved = store.SaveCurrent(slot);
            // A null result from SaveCurrent is reported as a failure to read the current
            // cosmetics, and nothing is logged.
            ShowStatus(saved != null ? $"Saved current outfit to Profile {slot}." : "Could not read your current cosmetics.");
            if (saved != null) Plugin.Log.LogInfo($"Saved current cosmetics to slot {slot}.");
            nextRefresh = 0f;
        }

        private void ClearSlot(int slot)
        {
            // A status appears only when Clear reports success, but the tabs refresh either way.
            if (store.Clear(slot)) ShowStatus($"Profile {slot} cleared.");
            nextRefresh = 0f;
        }

        private static string Summarize(int slot, List<SlotResult> results)
        {
            // Only Missing, Locked and Error results are listed. Example: one Missing result and
            // one Locked result give "Skipped: <kind> missing, <kind> locked" after the first
            // line.
            var misses = results
                .Where(r => r.Status == SlotStatus.Missing || r.Status == SlotStatus.Locked || r.Status == SlotStatus.Error)
                .Select(r => $"{r.Kind} {(r.Status == SlotStatus.Missing ? "missing" : r.Status == SlotStatus.Locked ? "locked" : "failed")}")
                .ToList();
            if (misses.Count == 0) return $"Profile {slot} applied.";
            return $"Profile {slot} applied.\nSkipped: " + string.Join(", ", misses);
        }

        // --- small UI helpers --------------------------------------------------

        private TextMeshProUGUI NewText(Transform parent, string name, float size, TextAlignmentOptions alignment)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<TextMeshProUGUI>();
            if (font != null) t.font = font;
            t.fontSize = size;
            t.alignment = alignment;
            t.color = textColor;
            // The text ignores raycasts, so clicks pass through to the button behind it.
            t.raycastTarget = false;
            t.richText = true;
            return t;
        }

        private void NewTextButton(Transform parent, string caption, Color color, Vector2 anchor, System.Action onClick)
        {
            var go = new GameObject(caption, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = anchor;
            rt.sizeDelta = new Vector2(108f, 34f);
            var image = go.AddComponent<Image>();
            image.color = color;
            var b = go.AddComponent<Button>();
            b.targetGraphic = image;
            b.onClick.AddListener(() => onClick());

            var t = NewText(rt, "Text", 20f, TextAlignmentOptions.Center);
            t.rectTransform.anchorMin = Vector2.zero;
            t.rectTransform.anchorMax = Vector2.one;
            t.rectTransform.sizeDelta = Vector2.zero;
            // Light button colours (grayscale above 0.6) get the passport text colour, and darker
            // ones get white.
            t.color = color.grayscale > 0.6f ? textColor : Color.white;
            t.text = caption;
        }

        private static string GetPath(Transform t)
        {
            // Builds a slash-separated path from the scene root, used only in the log message.
            string path = t.name;
            for (var p = t.parent; p != null; p = p.parent) path = p.name + "/" + path;
            return path;
        }

        /// <summary>
        /// Keeps the parts of one tab that Refresh updates; Border is null if the clone had no
        /// PassportButton.
        /// </summary>
        private sealed class SlotView
        {
            internal int Slot;
            internal RectTransform Rect;
            internal Image Border;
            internal TextMeshProUGUI Label;
        }
    }

    /// <summary>
    /// Attached to each cloned tab: the clone's own PassportButton is disabled, so this supplies right-click.
    /// </summary>
    internal sealed class SlotClickRelay : MonoBehaviour, IPointerClickHandler
    {
        /// <summary>
        /// The slot number this tab forwards; it is set by Init right after AddComponent.
        /// </summary>
        private int slot;
        private System.Action<int> onRightClick;

        internal void Init(int slotNumber, System.Action<int> rightClick)
        {
            slot = slotNumber;
            onRightClick = rightClick;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Only right clicks are forwarded; left clicks reach the Button's onClick instead.
            if (eventData.button == PointerEventData.InputButton.Right)
                onRightClick?.Invoke(slot);
        }
    }
}
