/*
 * A BepInEx IL2CPP plugin that starts the leveling subsystems on load and forwards Unity frame,
 * GUI and shutdown callbacks to them through one MonoBehaviour, passing its instance ID so each
 * subsystem can tell controllers apart. SoloLevelingTheme lazily builds IMGUI styles and textures
 * and frees them when the last controller detaches. SoloLevelingMenuLayout sizes the menu panels
 * from the screen size. SoloLevelingMenuInput unlocks the cursor and holds the local player's look
 * gate while a menu is open, then undoes both. The remaining classes supply stat display text,
 * per-stat steps and the health bar's screen bounds.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Text.Json;
using UnityEngine;

namespace CaveCrawlersTweaks
{
    [BepInPlugin("prideza.cavecrawlers.tweaks", "Cave Crawlers Leveling", "2.2.1")]
    public class Plugin : BasePlugin
    {
        /// <summary>
        /// Persistence and the attribute session get the logger before the component is added, so
        /// they are set up before any of the component's callbacks call into them; the XP observer
        /// is installed last.
        /// </summary>
        public override void Load()
        {
            Log.LogInfo("Cave Crawlers Leveling loaded.");
            SoloLevelingPersistence.Initialize(Log);
            AttributeBonusSession.Initialize(Log);
            AddComponent<StatsController>();
            SoloLevelingXpObserver.Install(Log);
        }

        /// <summary>
        /// Pending data is flushed first. Returning false reports to BepInEx that the plugin was
        /// not unloaded.
        /// </summary>
        public override bool Unload()
        {
            SoloLevelingPersistence.Flush();
            return false;
        }
    }

    /// <summary>
    /// Routes each Unity callback to the static subsystems, always passing controllerId so they can
    /// track which controllers are attached and which one is primary.
    /// </summary>
    public class StatsController : MonoBehaviour
    {
        /// <summary>
        /// IL2CPP-injected MonoBehaviours need this pointer constructor so the managed wrapper can
        /// be bound to its native object.
        /// </summary>
        public StatsController(IntPtr pointer) : base(pointer) { }
        /// <summary>
        /// Stays 0 until Start runs; OnDestroy treats 0 as a controller that never attached and
        /// skips teardown.
        /// </summary>
        private int controllerId;

        public void Start()
        {
            controllerId = GetInstanceID();
            AttributeBonusSession.Attach(controllerId);
            SoloLevelingTheme.Attach(controllerId);
        }

        public void Update()
        {
            // Persistence and the attribute session tick before the status menu, and menu input is
            // refreshed last so it sees whether a menu is open this frame.
            SoloLevelingPersistence.Tick();
            AttributeBonusSession.Tick(Time.frameCount);
            SoloLevelingStatusMenu.Tick(controllerId);
            SoloLevelingMenuInput.Refresh(controllerId);
        }

        /// <summary>
        /// Refreshing again after every Update has run lets the cursor state set here win over
        /// changes other scripts make during Update.
        /// </summary>
        public void LateUpdate() => SoloLevelingMenuInput.Refresh(controllerId);

        public void OnDisable() => SoloLevelingMenuInput.Detach(controllerId);

        /// <summary>
        /// IMGUI paints in call order, so the status menu drawn last appears above the HUD and the
        /// profile menu.
        /// </summary>
        public void OnGUI()
        {
            SoloLevelingProfileMenu.Draw(controllerId);
            SoloLevelingXpHud.Draw(controllerId);
            SoloLevelingStatusMenu.Draw(controllerId);
        }

        /// <summary>
        /// Persistence shuts down before the theme frees its textures.
        /// </summary>
        public void OnApplicationQuit()
        {
            SoloLevelingPersistence.Shutdown();
            SoloLevelingTheme.Release();
        }

        public void OnApplicationPause(bool paused)
        {
            // Only the transition into pause flushes; resuming does nothing.
            if (paused) SoloLevelingPersistence.Flush();
        }

        public void OnDestroy()
        {
            // A controller whose Start never ran attached to nothing, so there is nothing to
            // detach.
            if (controllerId == 0) return;
            SoloLevelingPersistence.Flush();
            SoloLevelingStatusMenu.Detach(controllerId);
            SoloLevelingMenuInput.Detach(controllerId);
            AttributeBonusSession.Detach(controllerId);
            SoloLevelingTheme.Detach(controllerId);
        }
    }

    /// <summary>
    /// Fixed UI strings plus lookups from stat ids to display names and descriptions; all lookups
    /// use ordinal, case-sensitive keys.
    /// </summary>
    internal static class SoloLevelingUiText
    {
        internal const string ProfileTitle = "SYSTEM / PROFILE SELECTION";
        internal const string CompactProfileTitle = "SYSTEM / PROFILES";
        internal const string PlayerStatusTitle = "SYSTEM / PLAYER STATUS";
        internal const string DexterityUnit = "pp; movement while attacking/reloading; native range -100 to +100";
        private static readonly System.Collections.Generic.IReadOnlyDictionary<string, string> Descriptions = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            ["ExtraDamage"] = "Adds flat weapon damage.",
            ["DamageMultiplier"] = "Increases the weapon damage multiplier.",
            ["CriticalChance"] = "Increases the chance of a critical hit.",
            ["CriticalDamage"] = "Increases damage dealt by critical hits.",
            ["AttackSpeed"] = "Increases melee swing speed.",
            ["WeaponRange"] = "Extends melee weapon reach.",
            ["Knockback"] = "Increases how far enemies are knocked back.",
            ["DodgeChance"] = "Increases the chance to dodge an incoming attack.",
            ["BlockChance"] = "Increases the chance to block an incoming attack.",
            ["MoveSpeed"] = "Increases normal movement speed.",
            ["SpellHaste"] = "Reduces spell cooldowns, within native limits.",
            ["MaxTorchDuration"] = "Extends your held torch's maximum duration.",
            ["Dexterity"] = "Increases movement speed while attacking or reloading."
        };
        /// <summary>
        /// An id with no description falls back to its display name, and an unknown id falls back
        /// to itself, so Description("Foo") returns "Foo".
        /// </summary>
        internal static string Description(string id) => Descriptions.TryGetValue(id, out var value) ? value : Stat(id);
        internal static readonly System.Collections.Generic.IReadOnlyDictionary<string, string> StatNames = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            ["ExtraDamage"] = "Extra Damage", ["DamageMultiplier"] = "Damage Multiplier",
            ["CriticalChance"] = "Critical Chance", ["CriticalDamage"] = "Critical Damage",
            ["AttackSpeed"] = "Attack Speed", ["WeaponRange"] = "Weapon Range",
            ["Knockback"] = "Knockback", ["DodgeChance"] = "Dodge Chance", ["BlockChance"] = "Block Chance",
            ["MoveSpeed"] = "Move Speed", ["SpellHaste"] = "Spell Haste", ["MaxTorchDuration"] = "Max Torch Duration",
            ["Dexterity"] = "Dexterity"
        };
        internal static string Stat(string id) => StatNames.TryGetValue(id, out var value) ? value : id;
        /// <summary>
        /// Uses the invariant culture with at most two decimals and no trailing zeros: 5.0 gives
        /// "5" and 1.234 gives "1.23".
        /// </summary>
        internal static string Number(double value) => value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Shared IMGUI look: fixed colors, lazily built styles and textures, and a set of attached
    /// controller ids that decides when those resources are freed.
    /// </summary>
    internal static class SoloLevelingTheme
    {
        internal static readonly Color Background = new Color(0.027f, 0.071f, 0.145f, 0.94f);
        internal static readonly Color Secondary = new Color(0.063f, 0.137f, 0.263f, 0.90f);
        internal static readonly Color Blue = new Color(0.212f, 0.725f, 1.000f, 1f);
        internal static readonly Color Cyan = new Color(0.471f, 0.890f, 1.000f, 1f);
        internal static readonly Color Purple = new Color(0.525f, 0.345f, 1.000f, 1f);
        internal static readonly Color Text = new Color(0.918f, 0.969f, 1.000f, 1f);
        internal static readonly Color Gold = new Color(0.953f, 0.792f, 0.439f, 1f);
        internal static readonly Color Danger = new Color(1.000f, 0.550f, 0.610f, 1f);
        /// <summary>
        /// All null until Ensure runs; body is assigned only after the gradient exists and is
        /// cleared by Release, so a non-null body means the styles are built.
        /// </summary>
        private static GUIStyle body, small, title, gold, button, field;
        private static Texture2D gradient, white;
        /// <summary>
        /// Every texture this class creates is added here so Release can destroy it; the built-in
        /// white texture is never added.
        /// </summary>
        private static readonly List<Texture2D> owned = new List<Texture2D>();
        private static readonly HashSet<int> controllers = new HashSet<int>();
        internal static int ResourceCount => owned.Count;

        internal static void Attach(int id) => controllers.Add(id);
        /// <summary>
        /// When the last controller detaches, the textures and styles are released; a later Paint
        /// builds them again.
        /// </summary>
        internal static void Detach(int id)
        {
            controllers.Remove(id);
            if (controllers.Count == 0) Release();
        }

        /// <summary>
        /// The texture != null &amp;&amp; texture check skips textures Unity has already destroyed.
        /// Clearing body makes the next Ensure rebuild everything.
        /// </summary>
        internal static void Release()
        {
            foreach (var texture in owned)
                if (texture != null && texture) UnityEngine.Object.Destroy(texture);
            owned.Clear(); gradient = null; field = null; button = null; gold = null;
            title = null; small = null; body = null;
        }

        /// <summary>
        /// Saves GUI.color, backgroundColor and contentColor, sets all three to opaque white, and
        /// restores them in Dispose, so it is meant for a using block. If Ensure throws, the colors
        /// are restored before the exception propagates.
        /// </summary>
        internal readonly struct PaintScope : IDisposable
        {
            private readonly Color color, background, content;
            internal PaintScope(bool initialize)
            {
                color = GUI.color; background = GUI.backgroundColor; content = GUI.contentColor;
                var opaque = new Color(1f, 1f, 1f, 1f);
                GUI.contentColor = opaque; GUI.backgroundColor = opaque; GUI.color = opaque;
                try { if (initialize) Ensure(); }
                catch { Dispose(); throw; }
            }
            public void Dispose()
            {
                GUI.color = color; GUI.backgroundColor = background; GUI.contentColor = content;
            }
        }

        internal static PaintScope Paint() => new PaintScope(true);
        /// <summary>
        /// Any failure mid-build runs Release, which destroys the textures created so far and
        /// clears the styles, so the next call starts over.
        /// </summary>
        private static void Ensure()
        {
            if (body != null) return;
            try {
            white = Texture2D.whiteTexture;
            var skin = GUI.skin;
            // These textures go through Pixel, which records them in owned before they are used.
            var normalTexture = Pixel(Secondary);
            var hoverTexture = Pixel(new Color(0.08f, 0.27f, 0.43f, 1f));
            var activeTexture = Pixel(new Color(0.23f, 0.19f, 0.48f, 1f));
            gradient = new Texture2D(128, 1, TextureFormat.RGBA32, false);
            // Recorded right after creation so a later exception in this method still destroys it.
            owned.Add(gradient);
            gradient.hideFlags = HideFlags.HideAndDontSave;
            gradient.wrapMode = TextureWrapMode.Clamp; gradient.filterMode = FilterMode.Bilinear;
            // Pixel 0 is pure Blue and pixel 127 is pure Purple, because x / 127 runs from 0 to 1
            // across the 128 pixels.
            for (int x = 0; x < 128; x++) gradient.SetPixel(x, 0, Color.Lerp(Blue, Purple, x / 127f));
            // No mipmaps, and the CPU-side copy is dropped once uploaded because the texture is
            // never written again.
            gradient.Apply(false, true);
            // Rich text is off for every style, so markup in displayed text shows literally.
            body = new GUIStyle(skin.label) { fontSize = 14, wordWrap = false, richText = false,
                clipping = TextClipping.Clip };
            body.normal.textColor = Text;
            small = new GUIStyle(body) { fontSize = 12, wordWrap = true };
            small.normal.textColor = Cyan;
            title = new GUIStyle(body) { fontSize = 17, fontStyle = FontStyle.Bold };
            title.normal.textColor = Cyan;
            gold = new GUIStyle(body) { fontStyle = FontStyle.Bold };
            gold.normal.textColor = Gold;
            button = new GUIStyle(skin.button) { fontSize = 13, richText = false, wordWrap = false,
                alignment = TextAnchor.MiddleCenter, padding = new RectOffset(5, 5, 2, 2) };
            button.normal.background = normalTexture; button.hover.background = hoverTexture;
            button.active.background = activeTexture; button.focused.background = hoverTexture;
            button.normal.textColor = Text; button.hover.textColor = Cyan;
            button.active.textColor = Gold; button.focused.textColor = Cyan;
            field = new GUIStyle(skin.textField) { fontSize = 14, richText = false,
                padding = new RectOffset(7, 7, 4, 4) };
            field.normal.background = normalTexture; field.hover.background = hoverTexture;
            field.focused.background = activeTexture; field.normal.textColor = field.hover.textColor =
                field.focused.textColor = Text;
            } catch { Release(); throw; }
        }
        private static Texture2D Pixel(Color color)
        {
            var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            owned.Add(texture);
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.SetPixel(0, 0, color); texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Skips empty or negative rects and every event except Repaint. It draws with white, which
        /// Ensure assigns, so callers draw inside a Paint scope. GUI.color is restored even if
        /// drawing throws.
        /// </summary>
        internal static void Solid(Rect rect, Color color)
        {
            if (rect.width <= 0 || rect.height <= 0 || Event.current.type != EventType.Repaint) return;
            var previous = GUI.color;
            try { GUI.color = color; GUI.DrawTexture(rect, white); }
            finally { GUI.color = previous; }
        }
        /// <summary>
        /// The four strips lie inside r. For a 100x50 rect with thickness 3, the top strip is 100x3
        /// at r.y and the bottom one starts at r.y + 47.
        /// </summary>
        internal static void Border(Rect r, Color color, float thickness = 1f)
        {
            Solid(new Rect(r.x, r.y, r.width, thickness), color);
            Solid(new Rect(r.x, r.y + r.height - thickness, r.width, thickness), color);
            Solid(new Rect(r.x, r.y, thickness, r.height), color);
            Solid(new Rect(r.x + r.width - thickness, r.y, thickness, r.height), color);
        }
        /// <summary>
        /// Layers, in order: a 25% black shadow offset by (4, 5), the fill, a faint 3px halo 2px
        /// outside the edge, a 1px border, a cyan accent top-left (min(46, width/5) wide, so 40 for
        /// a 200px panel), and a 46px purple accent bottom-right.
        /// </summary>
        internal static void Panel(Rect r)
        {
            Solid(new Rect(r.x + 4, r.y + 5, r.width, r.height), new Color(0, 0, 0, 0.25f));
            Solid(r, Background);
            Border(new Rect(r.x - 2, r.y - 2, r.width + 4, r.height + 4), new Color(Blue.r, Blue.g, Blue.b, 0.14f), 3f);
            Border(r, Blue); Solid(new Rect(r.x, r.y, Math.Min(46, r.width / 5), 3), Cyan);
            Solid(new Rect(r.x + r.width - 46, r.y + r.height - 3, 46, 3), Purple);
        }
        internal static void Card(Rect r, bool selected = false)
        {
            Solid(r, selected ? new Color(0.08f, 0.23f, 0.36f, 0.95f) : Secondary);
            Border(r, selected ? Cyan : new Color(Blue.r, Blue.g, Blue.b, 0.35f));
            Solid(new Rect(r.x, r.y + 4, 2, r.height - 8), selected ? Gold : Blue);
        }
        internal static void Label(Rect rect, string text) => GUI.Label(rect, text, body);
        internal static void Small(Rect rect, string text) => GUI.Label(rect, text, small);
        internal static void Title(Rect rect, string text) => GUI.Label(rect, text, title);
        internal static void Points(Rect rect, string text) => GUI.Label(rect, text, gold);
        internal static void Divider(float x, float y, float width) =>
            Solid(new Rect(x, y, width, 1), new Color(Blue.r, Blue.g, Blue.b, 0.45f));
        /// <summary>
        /// The border color is chosen in priority order: grey when GUI is disabled, Danger when
        /// destructive, Cyan on hover, otherwise Blue. The click result comes from GUI.Button.
        /// </summary>
        internal static bool Button(Rect rect, string text, bool destructive = false)
        {
            bool hover = GUI.enabled && rect.Contains(Event.current.mousePosition);
            Border(new Rect(rect.x - 1, rect.y - 1, rect.width + 2, rect.height + 2),
                !GUI.enabled ? new Color(0.20f, 0.30f, 0.40f, 0.5f) :
                destructive ? Danger : hover ? Cyan : Blue);
            return GUI.Button(rect, text, button);
        }
        internal static string TextField(Rect rect, string value, int maxLength)
        {
            Border(new Rect(rect.x - 1, rect.y - 1, rect.width + 2, rect.height + 2), Cyan);
            return GUI.TextField(rect, value, maxLength, field);
        }
        /// <summary>
        /// Non-finite inputs or required &lt;= 0 give an empty bar; otherwise the ratio is clamped
        /// to [0, 1]. With current 30, required 120 and a 200px rect, the first 50px are filled
        /// with the whole gradient squeezed into that width.
        /// </summary>
        internal static void Progress(Rect rect, double current, double required)
        {
            double fraction = double.IsFinite(current) && double.IsFinite(required) && required > 0
                ? Math.Clamp(current / required, 0d, 1d) : 0d;
            Solid(rect, Secondary);
            if (fraction > 0 && Event.current.type == EventType.Repaint)
                GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width * (float)fraction, rect.height), gradient);
            Border(new Rect(rect.x - 1, rect.y - 1, rect.width + 2, rect.height + 2),
                new Color(Blue.r, Blue.g, Blue.b, 0.5f));
        }
        /// <summary>
        /// Estimates how many characters fit by assuming characterWidth pixels each. A 76px width
        /// allows 10, so a 12-character text becomes its first 9 characters plus "…". Zero width
        /// still allows 1, and any longer text becomes just "…".
        /// </summary>
        internal static string Fit(string text, float width, float characterWidth = 7.6f)
        {
            int characters = Math.Max(1, (int)(width / characterWidth));
            return text.Length > characters ? text.Substring(0, Math.Max(0, characters - 1)) + "…" : text;
        }
        /// <summary>
        /// Height is estimated at 7px per character and 17px per line: 120 characters at width 390
        /// make about 55.7 per line, 3 lines, so 26 + 51 = 77px, capped at 150. The box sits 16px
        /// right of and 20px below the pointer, kept 8px inside the screen.
        /// </summary>
        internal static void Tooltip(string text)
        {
            if (Event.current.type != EventType.Repaint || string.IsNullOrEmpty(text)) return;
            const float margin = 8f;
            float width = Math.Min(390, Screen.width - 28);
            float charactersPerLine = Math.Max(1f, width / 7f);
            float height = Math.Min(150, 26 + 17 * Mathf.Ceil(text.Length / charactersPerLine));
            Vector2 pointer = Event.current.mousePosition;
            // The Math.Max on each upper bound keeps it at or above margin; Math.Clamp throws when
            // min exceeds max, which would happen on a screen narrower or shorter than the
            // tooltip.
            var rect = new Rect(Math.Clamp(pointer.x + 16, margin, Math.Max(margin, Screen.width - width - margin)),
                Math.Clamp(pointer.y + 20, margin, Math.Max(margin, Screen.height - height - margin)), width, height);
            Panel(rect); Small(new Rect(rect.x + 10, rect.y + 8, rect.width - 20, rect.height - 16), text);
        }
    }

    /// <summary>
    /// Status-menu geometry: the panel rect, how many stat rows fit, where the first row starts and
    /// each row's height, and whether the compact layout applies.
    /// </summary>
    internal readonly record struct SoloLevelingMenuLayout(Rect Panel, int Rows, float RowY, float RowHeight, bool Compact)
    {
        /// <summary>
        /// At 1920x1080 the panel is 760x680, not compact; 680 - 172 - 78 = 430 leaves room for 6
        /// rows of 64 starting at y 184. At height 300 the panel is 276 tall and compact, giving
        /// 100 / 44 = 2 rows of 48. Below that, rows stay at least 1 and at least 30 tall, so the
        /// rows may overrun the panel.
        /// </summary>
        internal static SoloLevelingMenuLayout Status(int width, int height)
        {
            float panelWidth = Math.Min(760, Math.Max(120, width - 24));
            float panelHeight = Math.Min(680, Math.Max(160, height - 24));
            bool compact = panelHeight < 400f;
            float headerHeight = compact ? 112 : 172;
            float footerHeight = compact ? 64 : 78;
            int rows = Math.Clamp((int)((panelHeight - headerHeight - footerHeight) /
                (compact ? 44 : 64)), 1, 6);
            float rowHeight = Math.Max(30f, Math.Min(compact ? 48 : 64,
                (panelHeight - headerHeight - footerHeight) / rows));
            return new SoloLevelingMenuLayout(new Rect(12, 12, panelWidth, panelHeight),
                rows, 12 + headerHeight, rowHeight, compact);
        }

        /// <summary>
        /// Centers a 720x720 panel with at least 12px margin: width 1920 gives x 600 and width 720;
        /// width 600 gives x 12 and width 576.
        /// </summary>
        internal static Rect Profiles(int width, int height)
        {
            float panelWidth = Math.Min(720, Math.Max(120, width - 24));
            float panelHeight = Math.Min(720, Math.Max(160, height - 24));
            return new Rect(Math.Max(12f, (width - 720) / 2f), Math.Max(12f, (height - 720) / 2f), panelWidth, panelHeight);
        }
    }

    internal static partial class SoloLevelingMenuInput
    {
        /// <summary>
        /// True while menus hold the cursor; Release changes the cursor only when this is set.
        /// </summary>
        private static bool ownsCursor;
        /// <summary>
        /// The player whose NonLookInt this class incremented, with its native pointer and instance
        /// ID, so the decrement is applied only to that same object.
        /// </summary>
        private static Player lookPlayer;
        private static PlayerIdentity? lookIdentity;
        /// <summary>
        /// Only the primary controller acts. While a menu is open, the local player's look gate is
        /// raised once, moving to a new local player if it changed, and the cursor is unlocked
        /// every call. Otherwise everything is released. Exceptions are logged and not rethrown.
        /// </summary>
        internal static void Refresh(int controllerId)
        {
            if (!AttributeBonusSession.IsPrimaryController(controllerId)) return;
            try
            {
                if (SoloLevelingProfileMenu.IsBlocking || SoloLevelingStatusMenu.IsOpen)
                {
                    ownsCursor = true;
                    var player = Local();
                    if (!Same(player, lookIdentity)) ReleaseLook();
                    if (player != null && lookIdentity == null)
                    {
                        // Checked before incrementing so the counter cannot wrap past
                        // int.MaxValue.
                        if (player.NonLookInt == int.MaxValue) throw new InvalidOperationException("Native look gate is full.");
                        player.NonLookInt++;
                        lookPlayer = player;
                        lookIdentity = new PlayerIdentity(player.Pointer, player.GetInstanceID());
                    }
                    Cursor.lockState = CursorLockMode.None;
                    Cursor.visible = true;
                }
                else Release();
            }
            catch (Exception ex) { AttributeBonusSession.LogMenuException("Menu cursor/look ownership", ex.ToString()); }
        }

        internal static void Detach(int controllerId)
        {
            if (!AttributeBonusSession.IsPrimaryController(controllerId)) return;
            try { Release(); }
            catch (Exception ex) { AttributeBonusSession.LogMenuException("Menu input teardown", ex.ToString()); }
        }

        /// <summary>
        /// The look gate is released before the cursor, so NonLookInt below no longer counts this
        /// class's own increment. Unless something else still needs it, the cursor is relocked and
        /// hidden; any exception while deciding leaves it shown and unlocked.
        /// </summary>
        private static void Release()
        {
            ReleaseLook();
            if (!ownsCursor) return;
            bool showCursor = true;
            try
            {
                var player = Local();
                var manager = Singleton<GameManagerCC>.Instance;
                var gui = Singleton<GUIManager>.Instance;
                showCursor = !Application.isFocused || !Alive(manager) || manager.GameOver ||
                    manager.LeavingGame || player == null || player.NonLookInt > 0 ||
                    InputManager.CursorShown || Alive(gui) && gui.IsInventoryOpen;
            }
            catch { showCursor = true; }
            Cursor.lockState = showCursor ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = showCursor;
            ownsCursor = false;
        }

        /// <summary>
        /// Decrements only if the stored player is still the same live object and its view is
        /// local. The stored reference is forgotten in every case, so each increment is undone at
        /// most once.
        /// </summary>
        private static void ReleaseLook()
        {
            if (lookIdentity == null) return;
            if (Same(lookPlayer, lookIdentity) && Alive(lookPlayer.view) && lookPlayer.view.IsMine)
                lookPlayer.NonLookInt--;
            lookPlayer = null; lookIdentity = null;
        }

        /// <summary>
        /// Returns the GUI manager's client player only if it is alive, active, not flagged
        /// isCharacter, not dead and has a live local view; otherwise null.
        /// </summary>
        internal static Player Local()
        {
            var gui = Singleton<GUIManager>.Instance;
            if (!Alive(gui)) return null;
            var player = gui.GetClient(false);
            return Alive(player) && player.isActiveAndEnabled && !player.isCharacter &&
                !player.IsDead && Alive(player.view) && player.view.IsMine ? player : null;
        }

        /// <summary>
        /// False when no identity is held or when the pointer or instance ID differs, which catches
        /// a destroyed player whose wrapper was reused.
        /// </summary>
        private static bool Same(Player player, PlayerIdentity? identity) =>
            identity is PlayerIdentity value && Alive(player) && player.Pointer == value.Pointer &&
            player.GetInstanceID() == value.InstanceId;

        /// <summary>
        /// A live object has a wrapper, a non-zero native pointer and has not been destroyed.
        /// </summary>
        private static bool Alive(UnityEngine.Object value) => value is not null && value.Pointer != IntPtr.Zero && value;
    }

    /// <summary>
    /// Finds where the game's health bar sits on screen, in IMGUI coordinates.
    /// </summary>
    internal static class SoloLevelingHudObstacles
    {
        /// <summary>
        /// Reused buffer for the four world corners, created on first use.
        /// </summary>
        private static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<UnityEngine.Vector3> corners;
        /// <summary>
        /// Limits the exception log to the first failure.
        /// </summary>
        private static bool warned;
        /// <summary>
        /// Works only for a ScreenSpaceOverlay canvas, where world corners are screen pixels with y
        /// pointing up; y is flipped for IMGUI. Corners spanning y 20..60 on a 1080px screen give y
        /// 1020 and height 40. Any missing object, non-finite corner or exception returns null.
        /// </summary>
        internal static SoloLevelingHudObstacle? HealthBar(GUIManager gui, int screenHeight)
        {
            try
            {
                if (gui is null || gui.Pointer == IntPtr.Zero || !gui) return null;
                var canvas = gui.myCanvas;
                if (canvas is null || canvas.Pointer == IntPtr.Zero || !canvas ||
                    canvas.renderMode != RenderMode.ScreenSpaceOverlay) return null;
                var bar = gui.HealthBar;
                if (bar is null || bar.Pointer == IntPtr.Zero || !bar || !bar.isActiveAndEnabled) return null;
                // A transform that is not a RectTransform casts to null and yields no bounds.
                var rect = bar.transform.TryCast<RectTransform>();
                if (rect is null || rect.Pointer == IntPtr.Zero || !rect) return null;
                corners ??= new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(4);
                rect.GetWorldCorners(corners);
                float left = float.PositiveInfinity, right = float.NegativeInfinity;
                float bottom = float.PositiveInfinity, top = float.NegativeInfinity;
                for (int i = 0; i < 4; i++)
                {
                    var corner = corners[i];
                    if (!float.IsFinite(corner.x) || !float.IsFinite(corner.y)) return null;
                    left = Math.Min(left, corner.x); right = Math.Max(right, corner.x);
                    bottom = Math.Min(bottom, corner.y); top = Math.Max(top, corner.y);
                }
                return new SoloLevelingHudObstacle(left, screenHeight - top, right - left, top - bottom);
            }
            catch (Exception ex)
            {
                if (!warned) { warned = true; AttributeBonusSession.LogHudException(
                    "Optional health-bar bounds; using corner layout", ex.ToString()); }
                return null;
            }
        }
    }

    /// <summary>
    /// Maps each stat id to a float step; the ids are the same thirteen keys used by the UI text
    /// tables, compared ordinally.
    /// </summary>
    internal static class SoloLevelingStatRules
    {
        internal static readonly IReadOnlyDictionary<string, float> Steps = new Dictionary<string, float>(StringComparer.Ordinal)
        {
            ["ExtraDamage"] = 0.2f, ["DamageMultiplier"] = 5f,
            ["CriticalChance"] = 1f, ["CriticalDamage"] = 5f,
            ["AttackSpeed"] = 1f, ["WeaponRange"] = 0.1f,
            ["Knockback"] = 1f, ["DodgeChance"] = 1f, ["BlockChance"] = 1f,
            ["MoveSpeed"] = 5f, ["SpellHaste"] = 1f, ["MaxTorchDuration"] = 5f,
            ["Dexterity"] = 1f
        };
    }
}
