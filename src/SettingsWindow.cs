/*
 * Settings panels tied to one networked piece. Open<T> reuses or creates a single T under the
 * front GUI canvas, closes any other open window, and Show stores the piece, builds the wood panel
 * through Build and the subclass's BuildContent, and blocks game input. Each frame, Update closes
 * the window when the piece or player is gone, the player is out of reach, or a close key is
 * pressed while no field is focused. Otherwise it reruns the registered refresh callbacks when the
 * piece's ZDO data revision changes or every half second. Static helpers place controls by
 * top-left offsets.
 */
using System.Collections.Generic;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace ConveyorBelts;

public abstract class SettingsWindow : MonoBehaviour
{
  private GameObject panel;
  private int shownFrames;
  private uint revision;
  private float nextRefresh;
  private readonly List<System.Action> refresh = new();
  private readonly List<InputField> fields = new();
  /// <summary>
  /// Starting at -10 keeps JustClosed false from the first frame, since frame 0 minus -10 is
  /// already more than 2.
  /// </summary>
  private static int closedFrame = -10;
  /// <summary>
  /// -1 means no input release is pending.
  /// </summary>
  private static int releaseFrame = -1;

  private const float RefreshSeconds = 0.5f;

  /// The window showing, if any: opening another closes it.
  private static SettingsWindow open;
  /// <summary>
  /// Shared by every window, so BlockInput(true) and BlockInput(false) are each called once per
  /// stretch of open windows, not once per window.
  /// </summary>
  private static bool blocked;

  /// True for a couple of frames after a window closed, so the input that
  /// closed it is not taken again.
  public static bool JustClosed => Time.frameCount - closedFrame <= 2;
  public static bool IsOpen => open && open.panel;
  protected ZNetView Piece { get; private set; }
  protected abstract string Title { get; }
  protected abstract Vector2 Size { get; }
  protected abstract void BuildContent(Transform root);

  protected static void Open<T>(ZNetView piece) where T : SettingsWindow
  {
    if (GUIManager.IsHeadless() || !GUIManager.CustomGUIFront ||
        !piece || !piece.IsValid())
      return;
    // Includes inactive children, so each window type keeps one component that is reused across
    // openings.
    var window = GUIManager.CustomGUIFront.GetComponentInChildren<T>(true);
    if (!window)
    {
      var go = new GameObject("ConveyorBelts_" + typeof(T).Name);
      go.transform.SetParent(GUIManager.CustomGUIFront.transform, false);
      window = go.AddComponent<T>();
    }
    // Close schedules an input release, but Show then resets releaseFrame to -1, so input stays
    // blocked while switching windows.
    if (open && open != window) open.Close();
    ((SettingsWindow)window).Show(piece);
  }

  private void Show(ZNetView piece)
  {
    Piece = piece;
    open = this;
    Build();
    // Update counts from zero again, so the press that opened the window cannot also close it.
    shownFrames = 0;
    releaseFrame = -1;
    if (!blocked)
    {
      GUIManager.BlockInput(true);
      blocked = true;
    }
  }

  protected void Close()
  {
    if (panel) Destroy(panel);
    panel = null;
    Piece = null;
    if (open == this) open = null;
    closedFrame = Time.frameCount;
    ZInput.ResetButtonStatus("Use");
    ZInput.ResetButtonStatus("Inventory");
    // The release waits at least one frame, so the key that closed the window does not reach the
    // game in the same frame.
    releaseFrame = Time.frameCount + 1;
  }

  private void Update()
  {
    // Runs even with no panel, so a closed window still lifts the block once no window is open.
    if (blocked && releaseFrame >= 0 && Time.frameCount >= releaseFrame && !IsOpen)
    {
      GUIManager.BlockInput(false);
      blocked = false;
      releaseFrame = -1;
    }
    if (!panel) return;
    shownFrames++;

    var player = Player.m_localPlayer;
    if (!Piece || !Piece.IsValid() || !player || player.IsDead() || OutOfReach(player))
    {
      Close();
      return;
    }

    // While a field has focus, Escape and the use or inventory keys are left to the text input and
    // do not close the window.
    bool typing = fields.Exists(f => f && f.isFocused);

    if (shownFrames > 1 && !typing &&
        (ZInput.GetKeyDown(KeyCode.Escape, true) || ZInput.GetButtonDown("Use") ||
         ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("JoyButtonB")))
    {
      Close();
      return;
    }

    // A changed data revision refreshes at once; without one, controls still refresh every
    // RefreshSeconds.
    if (Piece.GetZDO().DataRevision != revision || Time.time >= nextRefresh)
      Refresh();
  }

  /// Out of reach when the nearest solid collider is beyond the interact
  /// distance from the eye.
  private bool OutOfReach(Player player)
  {
    Vector3 eye = player.m_eye ? player.m_eye.position : player.transform.position;
    // The piece's hover offset lengthens the reach, matching how far it can be hovered.
    float range = player.m_maxInteractDistance +
                  (Piece.GetComponentInChildren<Hoverable>()?.GetHoverOffset() ?? 0);
    float distance = float.MaxValue;
    foreach (var collider in Piece.GetComponentsInChildren<Collider>())
      if (collider.enabled && !collider.isTrigger)
      {
        // Collider.ClosestPoint does not support non-convex mesh colliders, so their bounding box
        // is used instead.
        var point = collider is MeshCollider m && !m.convex
          ? collider.bounds.ClosestPoint(eye) : collider.ClosestPoint(eye);
        distance = Mathf.Min(distance, Vector3.Distance(eye, point));
      }
    // With no enabled solid collider, the distance falls back to the piece's origin.
    if (distance == float.MaxValue)
      distance = Vector3.Distance(eye, Piece.transform.position);
    return distance > range;
  }

  private void OnDestroy()
  {
    if (open == this) open = null;
    if (blocked && !IsOpen)
    {
      GUIManager.BlockInput(false);
      blocked = false;
    }
  }

  private void Refresh()
  {
    revision = Piece.GetZDO().DataRevision;
    nextRefresh = Time.time + RefreshSeconds;
    foreach (var r in refresh) r();
  }

  private void Build()
  {
    if (panel)
    {
      // Destroy only takes effect at the end of the frame, so the old panel is detached first to
      // keep it out from under the new one.
      panel.transform.SetParent(null, false);
      Destroy(panel);
    }
    // The old callbacks and fields point at controls of the destroyed panel.
    refresh.Clear();
    fields.Clear();

    var size = Size;
    panel = GUIManager.Instance.CreateWoodpanel(
      transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero,
      size.x, size.y, true);
    var frame = panel.transform;

    Label(frame, Title, 20, 0, 18, size.x, 30, GUIManager.Instance.ValheimOrange,
      TextAnchor.MiddleCenter);
    Button(frame, "X", size.x - 58, 14, 40, 32).onClick.AddListener(() => Close());

    BuildContent(frame);
    // Fills the new controls at once and records the current revision.
    Refresh();
  }

  internal void Rebuild()
  {
    if (panel) Build();
  }

  internal void OnRefresh(System.Action refresh) => this.refresh.Add(refresh);

  /// Places a rect from the panel's top-left corner, y growing downwards.
  internal static RectTransform Place(GameObject go, float x, float y, float w, float h)
  {
    var rect = (RectTransform)go.transform;
    rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
    rect.pivot = new Vector2(0, 1);
    rect.anchoredPosition = new Vector2(x, -y);
    rect.sizeDelta = new Vector2(w, h);
    return rect;
  }

  internal static Text Label(Transform parent, string text, int size,
    float x, float y, float w, float h, Color color,
    TextAnchor anchor = TextAnchor.MiddleLeft)
  {
    var go = GUIManager.Instance.CreateText(
      text, parent,
      new Vector2(0, 1), new Vector2(0, 1), Vector2.zero,
      GUIManager.Instance.AveriaSerifBold, size, color,
      true, Color.black, w, h, false);
    Place(go, x, y, w, h);
    var t = go.GetComponent<Text>();
    // A tall label left at the default anchor, for example 60 high, is aligned to the top so
    // wrapped lines start at the top.
    t.alignment = h > 40 && anchor == TextAnchor.MiddleLeft
      ? TextAnchor.UpperLeft : anchor;
    t.horizontalOverflow = HorizontalWrapMode.Wrap;
    t.verticalOverflow = VerticalWrapMode.Overflow;
    t.supportRichText = true;
    return t;
  }

  internal static Button Button(Transform parent, string text,
    float x, float y, float w, float h)
  {
    var go = GUIManager.Instance.CreateButton(
      text, parent, new Vector2(0, 1), new Vector2(0, 1), Vector2.zero, w, h);
    Place(go, x, y, w, h);
    return go.GetComponent<Button>();
  }

  internal static void Mark(Button b, string text, bool chosen)
  {
    var t = b.GetComponentInChildren<Text>(true);
    t.text = chosen ? "> " + text + " <" : text;
    t.color = chosen ? GUIManager.Instance.ValheimOrange : Color.white;
  }

  protected InputField NumberBox(Transform parent, float x, float y,
    float w, float h, string empty, System.Action<int> onEnd)
  {
    var go = GUIManager.Instance.CreateInputField(
      parent, new Vector2(0, 1), new Vector2(0, 1), Vector2.zero,
      InputField.ContentType.IntegerNumber, empty, 16, w, h);
    Place(go, x, y, w, h);
    var input = go.GetComponent<InputField>();
    // Text that does not parse, or any value of 0 or below, reaches the callback as 0: "12" gives
    // 12, while "-5" or "" give 0.
    input.onEndEdit.AddListener(text => onEnd(
      int.TryParse(text, out var n) && n > 0 ? n : 0));
    fields.Add(input);
    return input;
  }

  internal InputField TextBox(Transform parent, float x, float y,
    float w, float h, string empty, System.Action<string> onChange)
  {
    var go = GUIManager.Instance.CreateInputField(
      parent, new Vector2(0, 1), new Vector2(0, 1), Vector2.zero,
      InputField.ContentType.Standard, empty, 16, w, h);
    Place(go, x, y, w, h);
    var input = go.GetComponent<InputField>();
    input.onValueChanged.AddListener(text => onChange(text));
    fields.Add(input);
    return input;
  }

  protected static void Show(InputField field, int value)
  {
    if (field.isFocused) return; // never pull the text out from under the cursor
    // A value of 0 or less clears the box so its placeholder shows, and setting the text this way
    // fires no change listeners.
    field.SetTextWithoutNotify(value > 0 ? value.ToString() : "");
  }

  internal static Slider Slider(Transform parent,
    float x, float y, float w, float h, int min, int max)
  {
    // A plain Unity slider is built, then given the game's style and a small beige handle.
    var go = DefaultControls.CreateSlider(new DefaultControls.Resources());
    go.transform.SetParent(parent, false);
    Place(go, x, y, w, h);
    var slider = go.GetComponent<Slider>();
    slider.minValue = min;
    slider.maxValue = max;
    slider.wholeNumbers = true;
    GUIManager.Instance.ApplySliderStyle(slider);
    slider.handleRect.sizeDelta = new Vector2(14, 6);
    slider.handleRect.GetComponent<Image>().color =
      GUIManager.Instance.ValheimBeige;
    return slider;
  }

}
