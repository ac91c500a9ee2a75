/*
 * Runs the plugin's lifecycle in a Unity game. Awake binds the config entries, runs the feature
 * setup routines and installs Harmony patches, and it removes them all again if installation
 * throws. Update does storage upkeep each frame, resets per-player state when the local player
 * changes, opens and closes the chest search window, and starts scan or discovery coroutines.
 * While the search window is open, the patched input methods consult the shared Modal state and
 * report no input. The chest locator shows a minimap ping and a pulsing outline that is refreshed
 * every LateUpdate until it times out or the chest is out of reach.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Splatform;
using UnityEngine;
using UnityEngine.UI;
namespace VikingCraftingQuickDeposit
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Stops any previous locator first, so only one pin and one outline exist at a time, then
        /// sets a 20 second deadline in unscaled real time. Renderers are read once here for sizing
        /// the box. If the chest id is not in scanner.Locations, locatorRenderers stays null and
        /// ChestLocalBounds uses its default box.
        /// </summary>
        private void StartLocator(string id)
        {
            StopLocator();
            locateId = id; locateUntil = Time.realtimeSinceStartup + 20f;
            Container target;
            if (scanner.Locations.TryGetValue(id, out target) && target != null) locatorRenderers = target.GetComponentsInChildren<Renderer>();
            // If this shader is not found, no outline is built; UpdateLocator returns once
            // locatorOutline is null, so only the minimap pin is shown.
            Shader shader = Shader.Find("Sprites/Default");
            if (shader != null)
            {
                locatorMaterial = new Material(shader);
                // ZTest Always, when the shader has that property, makes the line draw over walls
                // and terrain so a hidden chest still shows.
                if (locatorMaterial.HasProperty("_ZTest")) locatorMaterial.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
                locatorObject = new GameObject("VCQD_ChestHighlight"); locatorOutline = locatorObject.AddComponent<LineRenderer>();
                // Each BoxPath entry is a corner index, so the line gets one vertex per entry of
                // the path.
                locatorOutline.useWorldSpace = true; locatorOutline.material = locatorMaterial; locatorOutline.positionCount = BoxPath.Length;
                locatorOutline.startColor = locatorOutline.endColor = new Color(0.2f, 1f, 0.85f);
                locatorOutline.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; locatorOutline.receiveShadows = false;
            }
            // Runs once right away so the pin and outline appear this frame; it may also end the
            // locator at once if the chest is already out of reach.
            UpdateLocator();
        }
        /// <summary>
        /// Runs after the frame's Update calls so the outline uses the chest's final transform;
        /// headless batch mode skips it.
        /// </summary>
        private void LateUpdate() { if (!Application.isBatchMode && locateId != null) UpdateLocator(); }
        private void UpdateLocator()
        {
            Container target;
            // Any of these ends the locator: no active id, deadline passed, no local player, chest
            // missing from the location map, or chest no longer accessible within the current
            // radius.
            if (locateId == null || Time.realtimeSinceStartup > locateUntil || Player.m_localPlayer == null
                || !scanner.Locations.TryGetValue(locateId, out target) || !ChestScanner.Accessible(target, Player.m_localPlayer, Radius()))
            { StopLocator(); return; }
            Vector3 p = target.transform.position;
            // When Minimap.instance is a different object, the old pin is removed from the map
            // that owns it and a new pin is made on the current map.
            if (Minimap.instance != locatorMap)
            {
                if (locatorMap != null && locatorPin != null) locatorMap.RemovePin(locatorPin);
                locatorMap = Minimap.instance; locatorPin = null;
            }
            if (locatorMap != null)
            {
                if (locatorPin == null) locatorPin = locatorMap.AddPin(p, Minimap.PinType.Ping, "Storage", false, false);
                // The pin position is rewritten each frame so it follows the chest's current
                // position.
                locatorPin.m_pos = p;
            }
            if (locatorOutline == null) return;
            // Bounds are in chest-local space. Expand adds 0.12 to the size, so each face moves
            // 0.06 outward and the line sits just off the mesh.
            Bounds b = ChestLocalBounds(target.transform, locatorRenderers); b.Expand(0.12f);
            FillBoxCorners(b, locatorCorners);
            // Corners go back to world space one by one because the LineRenderer uses world space;
            // this keeps the chest's rotation in the box shape.
            for (int i = 0; i < locatorCorners.Length; i++) locatorCorners[i] = target.transform.TransformPoint(locatorCorners[i]);
            float distance = Vector3.Distance(p, Player.m_localPlayer.transform.position);
            // Width grows with distance and is clamped: at 10 m, 0.015 clamps to 0.025; at 50 m it
            // is 0.075; beyond about 167 m it stays at 0.25. The sine term pulses the width
            // between 0.8 and 1.2 times, with a period of about 1.26 s.
            locatorOutline.startWidth = locatorOutline.endWidth = Mathf.Clamp(distance * 0.0015f, 0.025f, 0.25f) * (1f + 0.2f * Mathf.Sin(Time.realtimeSinceStartup * 5f));
            for (int i = 0; i < BoxPath.Length; i++) locatorOutline.SetPosition(i, locatorCorners[BoxPath[i]]);
        }
        /// <summary>
        /// Fills a caller-supplied array of at least eight entries. Indices 0 to 3 go around the
        /// bottom face (min y) in order, and 4 to 7 are the top corners directly above them, so i
        /// and i+4 form a vertical edge.
        /// </summary>
        private static void FillBoxCorners(Bounds bounds, Vector3[] corners)
        {
            Vector3 min = bounds.min, max = bounds.max;
            corners[0] = new Vector3(min.x, min.y, min.z); corners[1] = new Vector3(max.x, min.y, min.z);
            corners[2] = new Vector3(max.x, min.y, max.z); corners[3] = new Vector3(min.x, min.y, max.z);
            corners[4] = new Vector3(min.x, max.y, min.z); corners[5] = new Vector3(max.x, max.y, min.z);
            corners[6] = new Vector3(max.x, max.y, max.z); corners[7] = new Vector3(min.x, max.y, max.z);
        }
        /// <summary>
        /// Returns a chest-local box that encloses every qualifying renderer. It falls back to a
        /// 1.2 by 1 by 1.2 box centred 0.5 above the chest origin when no renderer qualifies or the
        /// combined box exceeds 12 in diagonal.
        /// </summary>
        private static Bounds ChestLocalBounds(Transform chest, Renderer[] renderers)
        {
            Bounds fallback = new Bounds(Vector3.up * 0.5f, new Vector3(1.2f, 1f, 1.2f));
            Bounds result = fallback; bool found = false; Vector3[] corners = new Vector3[8];
            foreach (Renderer candidate in renderers ?? new Renderer[0])
            {
                // Filter dynamic effects and oversized renderers so they do not swamp the chest box.
                if (candidate == null || !candidate.enabled || candidate is ParticleSystemRenderer || candidate is LineRenderer
                    || candidate.bounds.size.magnitude > 12f) continue;
                // localBounds is in the renderer's own space, so its corners go through world
                // space into chest space; child renderers with their own rotation or scale then
                // merge correctly.
                FillBoxCorners(candidate.localBounds, corners);
                foreach (Vector3 corner in corners)
                {
                    Vector3 local = chest.InverseTransformPoint(candidate.transform.TransformPoint(corner));
                    // The first corner seeds a zero-size box instead of growing the fallback, so
                    // the fallback's size never leaks into a measured result.
                    if (!found) { result = new Bounds(local, Vector3.zero); found = true; }
                    else result.Encapsulate(local);
                }
            }
            // A union can still exceed the limit even though each renderer passed the per-renderer
            // size filter, for example with widely separated parts.
            return result.size.magnitude > 12f ? fallback : result;
        }
        /// <summary>
        /// Can be called when nothing is active. Every reference is nulled, so the next
        /// StartLocator or UpdateLocator finds no leftover pin, map, object or renderers.
        /// </summary>
        private void StopLocator()
        {
            if (locatorMap != null && locatorPin != null) locatorMap.RemovePin(locatorPin);
            locatorPin = null; locatorMap = null; locateId = null;
            if (locatorObject != null) UnityEngine.Object.Destroy(locatorObject);
            // The material was created with new Material, and destroying the GameObject does not
            // destroy an assigned material, so it is destroyed separately.
            if (locatorMaterial != null) UnityEngine.Object.Destroy(locatorMaterial);
            locatorObject = null; locatorOutline = null; locatorMaterial = null;
            locatorRenderers = null;
        }
        /// <summary>
        /// Runs at most once every 30 seconds of real time, then gives the scanner, material index
        /// and ownership tracker a PruneDestroyed pass each.
        /// </summary>
        private void CleanupStorage()
        {
            if (Time.realtimeSinceStartup < nextStorageCleanup) return;
            nextStorageCleanup = Time.realtimeSinceStartup + 30f;
            scanner.PruneDestroyed(); materialIndex.PruneDestroyed(); ownership.PruneDestroyed();
        }
    /// <summary>
    /// Every input patch below checks this. Modal.Blocks receives the current frame number, and
    /// CloseSearch also passes the frame number to Modal.Close.
    /// </summary>
    internal static bool BlockInput { get { return Instance != null && Instance.Modal.Blocks(Time.frameCount); } }
        private void Awake()
        {
            // Set first because the static Harmony callbacks reach plugin state only through
            // Instance.
            Instance = this;
            // Out-of-range values are accepted here; Radius() replaces non-positive, NaN and
            // infinite values when they are read.
            radius = Config.Bind("Quick Deposit", "RadiusMetres", StorageDefaults.DepositRadiusMetres, "Storage radius in metres. Positive, finite values only. Current search indexes loaded accessible storage; server-wide discovery is in development.");
            discovery = Config.Bind("Discovery", "LearnRecipesFromChests", true, "Learn materials from accessible storage using normal recipe discovery. Learned recipes remain known when this is disabled.");
            searchKey = Config.Bind("Input", "ChestSearch", new KeyboardShortcut(KeyCode.F, KeyCode.LeftControl), "Open chest search (default Ctrl+F). Escape closes the window without opening the game menu.");
            SetupActions();
            SetupCraftPull();
            SetupRefill();
            SetupAutoRefill();
            SetupPolish();
            SetupTrash();
            SetupSharedChests();
            // Created before hooks are installed so the Container.Awake postfix can register
            // chests with it; the chest callbacks still check it for null.
            ownership = new ChestOwnership(MaximumRadius);
            bridge.Discover();
            storyteller.Discover();
            patches = new Harmony("RenraRel.VikingCraftingAndQuickDeposit");
            Logger.LogInfo("Storyteller integration: " + storyteller.Status);
            // If any hook throws, every patch under this Harmony id is removed so the game is not
            // left partly patched. ready then stays false, and Update returns at once.
            try
            { InstallHooks(); ready = true; Logger.LogInfo("Storage search, deposit, restock and material pulls loaded. Epic Loot: " + bridge.Status + "."); }
            catch (Exception error) { patches.UnpatchAll(patches.Id); Logger.LogError("Storage initialization failed: " + error); }
        }
        /// <summary>
        /// For example, -5 or NaN becomes StorageDefaults.DepositRadiusMetres, while 25 is passed
        /// unchanged to ConfiguredRadius.
        /// </summary>
        float Radius() { float value = radius.Value; return ConfiguredRadius(0, value <= 0f || float.IsNaN(value) || float.IsInfinity(value) ? StorageDefaults.DepositRadiusMetres : value); }
        private void Update()
        {
            if (!ready) return;
            // These three run on servers too; everything after the batch-mode check below is
            // client-only.
            TickStorageNetwork();
            CleanFireRegistry();
            CleanupStorage();
            if (Application.isBatchMode) return;
            Player player = Player.m_localPlayer;
            // A change in the local player, including to or from null, closes the window, stops
            // the locator and scans, and clears cached chests. Caches are rebuilt only when there
            // is a new player.
            if (player != lastPlayer)
            {
                CloseSearch(); StopLocator(); notice = null; if (scan != null) StopCoroutine(scan); scan = null;
                                if (discoveryScan != null) StopCoroutine(discoveryScan); discoveryScan = null;
                searchRequested = false;
                scanner.Clear(); materialIndex.Clear(); lastPlayer = player; nextScan = 0f;
                if (player != null) { scanner.Seed(); materialIndex.Rebuild(); LoadSupplies(player); }
            }
            UpdateChestButton();
            UpdateTrash();
            if (player == null) return;
            // While the window is open, Escape or the same shortcut closes it; otherwise the
            // cursor is unlocked again every frame.
            if (Modal.IsOpen)
            {
                if (Input.GetKeyDown(KeyCode.Escape) || ShortcutDown(searchKey.Value)) CloseSearch();
                else { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
            }
            else if (ShortcutDown(searchKey.Value) && !player.IsDead() && !InventoryGui.IsVisible() && !Console.IsVisible() && !TextInput.IsVisible() && !Menu.IsActive() && (Chat.instance == null || !Chat.instance.HasFocus()))
                OpenSearch();
            materialIndex.TickRepair(); CheckActionKeys(); TickAutoFuel();
            // A pending search request has priority and waits until no scan or discovery is
            // running. Otherwise, with the window closed and discovery enabled, a Discover pass
            // starts at most every 5 seconds.
            if (searchRequested && !scanner.Scanning && !scanner.Discovering)
            { searchRequested = false; scan = StartCoroutine(scanner.Scan(player, Radius(), discovery.Value, bridge, Warn, materialIndex)); }
            else if (!Modal.IsOpen && !scanner.Scanning && !scanner.Discovering && discovery.Value && Time.realtimeSinceStartup >= nextScan)
            { nextScan = Time.realtimeSinceStartup + 5f; discoveryScan = StartCoroutine(scanner.Discover(player, Radius(), materialIndex, Warn)); }
        }
        /// <summary>
        /// Allows one warning per 30 seconds; warnings in between are dropped, not queued.
        /// </summary>
        private void Warn(string message)
        {
            if (Time.realtimeSinceStartup < nextWarning) return;
            nextWarning = Time.realtimeSinceStartup + 30f; Logger.LogWarning(message);
        }
        /// <summary>
        /// Also unpatches and destroys the background texture. Instance is cleared only if it still
        /// points at this plugin.
        /// </summary>
        private void OnDestroy()
        { CloseSearch(); StopLocator(); DestroyChestButton(); DestroyTrash(); if (patches != null) patches.UnpatchAll(patches.Id); if (background != null) UnityEngine.Object.Destroy(background); if (Instance == this) Instance = null; }
        /// <summary>
        /// Stops the UI, coroutines and scanner cache but leaves the Harmony patches installed.
        /// </summary>
        private void OnDisable()
        { CloseSearch(); StopLocator(); DestroyChestButton(); DestroyTrash(); if (scan != null) StopCoroutine(scan); scan = null; if (discoveryScan != null) StopCoroutine(discoveryScan); discoveryScan = null; searchRequested = false; scanner.Clear(); }
        /// <summary>
        /// Container hooks are installed on servers too; the ChestInteraction and ChestRequest
        /// prefixes can stop the original method from running.
        /// </summary>
        private void InstallHooks()
        {
            Hook(typeof(Container), "Awake", null, "ChestCreated");
            Hook(typeof(Container), "OnDestroyed", null, "ChestDestroyed");
            Hook(typeof(Container), "Interact", "ChestInteraction", null);
            Hook(typeof(Container), "RPC_RequestOpen", "ChestRequest", null);
            Hook(typeof(Container), "RPC_RequestStack", "ChestRequest", null);
            Hook(typeof(Container), "RPC_RequestTakeAll", "ChestRequest", null);
            InstallAutoRefillHooks();
            if (Application.isBatchMode) return;
            InstallClientHooks();
        }
        private void InstallClientHooks()
        {
            // The two-bool overload of Inventory.Changed is chosen by its parameter types.
            patches.Patch(AccessTools.Method(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) }), postfix: new HarmonyMethod(typeof(Plugin), "StorageContentsChanged"));
            InstallCraftHooks();
            InstallRefillHooks();
            InstallRuleHooks();
            InstallEpicCrafting();
            InstallSharedHooks();
            Hook(typeof(Player), "TakeInput", null, "TakeInputResult");
            Hook(typeof(PlayerController), "TakeInput", null, "TakeInputResult");
            Hook(typeof(GameCamera), "UpdateMouseCapture", "MouseCapture", null);
            Hook(typeof(Menu), "Update", "MenuInput", null);
            Hook(typeof(ZInput), "GetMouseScrollWheel", "GameScrollWheel", null);
            Hook(typeof(Minimap), "SetMapMode", "MapInput", null);
            Hook(typeof(TextInput), "IsVisible", null, "TextInputResult");
            // The string overload of each button query gets the GameButton prefix; a missing one
            // throws, so Awake rolls back every patch.
            foreach (string name in new[] { "GetButtonDown", "GetButton", "GetButtonUp" })
            {
                MethodInfo method = AccessTools.Method(typeof(ZInput), name, new[] { typeof(string) });
                if (method == null) throw new MissingMethodException("ZInput." + name);
                patches.Patch(method, new HarmonyMethod(typeof(Plugin), "GameButton"), null);
            }
        }
        /// <summary>
        /// Looks the method up by name only. A missing method throws MissingMethodException, which
        /// Awake's catch turns into a full unpatch. A null before or after name leaves that side
        /// unpatched.
        /// </summary>
        private void Hook(Type type, string name, string before, string after = null)
        {
            MethodInfo method = AccessTools.Method(type, name);
            if (method == null) throw new MissingMethodException(type.Name + "." + name);
            patches.Patch(method, before == null ? null : new HarmonyMethod(typeof(Plugin), before), after == null ? null : new HarmonyMethod(typeof(Plugin), after));
        }
        /// <summary>
        /// Postfix on Container.Awake that registers the chest with the scanner, the material index
        /// and the ownership tracker when those exist.
        /// </summary>
        private static void ChestCreated(Container __instance)
        { ChestScanner.Register(__instance); if (Instance != null) Instance.materialIndex.Refresh(__instance); if (Instance != null && Instance.ownership != null) Instance.ownership.Register(__instance); }
        private static void ChestDestroyed(Container __instance)
        { ChestScanner.Remove(__instance); if (Instance != null) Instance.materialIndex.Forget(__instance); if (Instance != null && Instance.ownership != null) Instance.ownership.Forget(__instance); }
        /// <summary>
        /// Returning false skips the original Interact. If OpenShared handled the interaction, its
        /// __result stands; a leased chest gets __result false; otherwise the game's own Interact
        /// runs.
        /// </summary>
        private static bool ChestInteraction(Container __instance, Humanoid __0, bool __1, ref bool __result)
        { if (Instance != null && Instance.OpenShared(__instance, __0, __1, ref __result)) return false; if (!ChestOwnership.Leased(__instance)) return true; __result = false; return false; }
        /// <summary>
        /// For a leased chest, the open, stack and take-all RPCs are skipped entirely.
        /// </summary>
        private static bool ChestRequest(Container __instance) { return !ChestOwnership.Leased(__instance); }
        private static void TakeInputResult(ref bool __result) { if (BlockInput) __result = false; }
        /// <summary>
        /// While blocked, game code that checks TextInput.IsVisible acts as if a text box were
        /// open.
        /// </summary>
        private static void TextInputResult(ref bool __result) { if (BlockInput) __result = true; }
        private static bool GameButton(ref bool __result) { if (!BlockInput) return true; __result = false; return false; }
        private static bool GameScrollWheel(ref float __result) { if (!BlockInput) return true; __result = 0f; return false; }
        private static bool MouseCapture() { if (!BlockInput) return true; Cursor.lockState = CursorLockMode.None; Cursor.visible = true; return false; }
        private static bool MenuInput() { return !BlockInput; }
        /// <summary>
        /// Only switching to the large map is refused while blocked; other map modes still pass.
        /// </summary>
        private static bool MapInput(Minimap.MapMode mode) { return !BlockInput || mode != Minimap.MapMode.Large; }
        private void OpenSearch()
        {
            // Return the map to its small view so the large map cannot overlap the search window.
            if (Minimap.instance != null) Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            // Saved so CloseSearch can restore the cursor to how it was before the window opened.
            cursorMode = Cursor.lockState; cursorVisible = Cursor.visible;
            // shownRevision -1 makes the revision check in RefreshResults fail on the first
            // refresh, unless scanner.Revision is itself -1.
            Modal.Open(); focusSearch = true; searchRequested = true; shownRevision = -1; query = ""; rarity = ""; scroll = Vector2.zero;
            scanner.Seed(); materialIndex.Rebuild();
            scanner.InvalidateAll();
            // Centres a window of at most 1000 by 720 with an 8 px margin. At 1920x1080 this gives
            // x 460, y 180 and the full size; at 800x600, x is 8 and the width is 784.
            window = new Rect(Math.Max(8, (Screen.width - 1000) / 2), Math.Max(8, (Screen.height - 720) / 2), Math.Min(1000, Screen.width - 16), Math.Min(720, Screen.height - 16));
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
        }
        /// <summary>
        /// Returns early when the window is not open, so the many callers never apply a saved
        /// cursor state twice.
        /// </summary>
        private void CloseSearch()
        { if (!Modal.IsOpen) return; Modal.Close(Time.frameCount); Cursor.lockState = cursorMode; Cursor.visible = cursorVisible; }
        private void Styles()
        {
            // Built lazily on the first draw because GUI.skin may only be accessed inside OnGUI;
            // panel doubles as the already-built flag.
            if (panel != null) return;
            background = new Texture2D(1, 1); background.SetPixel(0, 0, new Color(0.055f, 0.07f, 0.085f, 1)); background.Apply();
            panel = new GUIStyle(GUI.skin.window) { padding = new RectOffset(20, 20, 18, 18) };
            foreach (GUIStyleState state in new[] { panel.normal, panel.hover, panel.active, panel.focused, panel.onNormal, panel.onHover, panel.onActive, panel.onFocused })
            { state.background = background; state.textColor = Color.white; }
            label = new GUIStyle(GUI.skin.label) { fontSize = 16, richText = false, wordWrap = true }; label.normal.textColor = new Color(0.92f, 0.94f, 0.96f);
            muted = new GUIStyle(label) { fontSize = 13 }; muted.normal.textColor = new Color(0.65f, 0.74f, 0.78f);
            title = new GUIStyle(label) { fontSize = 25, fontStyle = FontStyle.Bold };
            button = new GUIStyle(GUI.skin.button) { fontSize = 14, richText = false, padding = new RectOffset(8, 8, 6, 6) };
        }
        private void OnGUI()
        {
            if (Application.isBatchMode || Player.m_localPlayer == null) return;
            DrawNotice();
            DrawFlights();
            if (!Modal.IsOpen) { DrawLocator(); return; }
            // The GUI colours and enabled flag are saved here and restored in finally, so the
            // window's drawing cannot tint other GUI drawn later.
            Color oldColor = GUI.color, oldContent = GUI.contentColor, oldBack = GUI.backgroundColor; bool oldEnabled = GUI.enabled;
            GUI.backgroundColor = GUI.contentColor = GUI.color = Color.white; GUI.enabled = true;
            try
            {
                Styles(); window.width = Math.Min(1000, Screen.width - 16); window.height = Math.Min(720, Screen.height - 16);
                // Clamped each frame so the window stays on screen after a resize or a drag.
                window.x = Mathf.Clamp(window.x, 0, Math.Max(0, Screen.width - window.width)); window.y = Mathf.Clamp(window.y, 0, Math.Max(0, Screen.height - window.height));
                window = GUILayout.Window(1846627, window, DrawWindow, "", panel);
            }
            catch (ExitGUIException) { throw; }
            catch (Exception error) { CloseSearch(); Warn("Search closed: " + error.Message); }
            finally { GUI.color = oldColor; GUI.contentColor = oldContent; GUI.backgroundColor = oldBack; GUI.enabled = oldEnabled; }
        }
        /// <summary>
        /// Keeps cached results unless the scanner revision changed, the player moved 1 m or more,
        /// or 1 second passed. Otherwise it copies live chest positions into the rows, keeps only
        /// accessible chests, runs ChestSearch.Find and sorts the results.
        /// </summary>
        private void RefreshResults()
        {
            Vector3 at = Player.m_localPlayer.transform.position;
            if (shownRevision == scanner.Revision && (at - searchOrigin).sqrMagnitude < 1f && Time.realtimeSinceStartup < nextAccessCheck) return;
            foreach (SearchRow row in scanner.Rows) { Container target; if (scanner.Locations.TryGetValue(row.ChestId, out target) && target != null) { Vector3 p = target.transform.position; row.X = p.x; row.Y = p.y; row.Z = p.z; } }
            results = ChestSearch.Find(scanner.Rows.Where(r => { Container target; return scanner.Locations.TryGetValue(r.ChestId, out target) && ChestScanner.Accessible(target, Player.m_localPlayer, Radius()); }),
                query, rarity, at.x, at.y, at.z, Radius());
            shownRevision = scanner.Revision; searchOrigin = at; nextAccessCheck = Time.realtimeSinceStartup + 1f; SortResults();
        }
    }
}
