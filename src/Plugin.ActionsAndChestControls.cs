/*
 * Handles keyboard-triggered storage actions, chest sorting, per-fire automatic refuelling, the
 * fading on-screen notice and the rule buttons under the chest panel. Key presses pass
 * ActionsAllowed, then RequestStorageAction checks readiness, the pending flag and a 3-second
 * cooldown before starting a coroutine. The shared actionRunning flag also blocks sorting, fuel
 * ticks and further requests while one runs. Fireplaces are gathered by a hook on Awake, each gets
 * an RPC that flips a ZDO bool, and TickAutoFuel walks them round-robin. UpdateChestButton builds
 * the chest controls once per InventoryGui and refreshes them, and every click resolves its chest
 * through EditableChest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace VikingCraftingQuickDeposit {
    public sealed partial class Plugin : BaseUnityPlugin {
        /// <summary>
        /// For a shared chest the sort is only queued through QueueShared, ordered by the localized
        /// name of each restored item, and true means queued rather than done. A local chest is
        /// left untouched, returning false, while an action runs, the player cannot set its deposit
        /// rule, it is leased, or a native transfer is busy on its inventory.
        /// </summary>
        private bool SortChest(Container chest){if(ViewingShared(chest)){
            QueueShared((bag,box)=>SharedChestPlan.Sort(bag,box,item=>Localization.instance.Localize(NativeSnapshot.Restore(item).m_shared.m_name)));return true;}
        if(actionRunning||!ContainerStorage.CanSetDeposit(chest,Player.m_localPlayer)||
            ChestOwnership.Leased(chest)||NativeTransfer.IsBusy(chest.GetInventory())) return false;
        Inventory inventory=chest.GetInventory();
        ItemDrop.ItemData[] items=inventory.GetAllItems().ToArray();
        // Positions are captured in the same order as items, so the catch block can put each item
        // back exactly where it was.
        Vector2i[] original=items.Select(i=>i.m_gridPos).ToArray();
        try{
            // One item per cell is required: a 5-wide, 4-high chest with 21 items returns false
            // before anything moves.
            if(items.Length>inventory.GetWidth()*inventory.GetHeight()) return false;
            // Order is localized name ignoring case under the current culture, then prefab name
            // compared ordinally with a missing prefab counted as empty, then higher quality
            // first, then larger stack first. Items are only repositioned, never merged or
            // rebuilt.
            ItemDrop.ItemData[] sorted=items.OrderBy(i=>Localization.instance.Localize(i.m_shared.m_name),
                    StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(i=>i.m_dropPrefab==null?"":i.m_dropPrefab.name,StringComparer.Ordinal)
                .ThenByDescending(i=>i.m_quality).ThenByDescending(i=>i.m_stack).ToArray();
            // Row-major layout: index i goes to column i % width and row i / width, so in an
            // 8-wide chest index 10 lands at (2,1).
            for(int i=0;i<sorted.Length;i++)sorted[i].m_gridPos=new Vector2i(i%inventory.GetWidth(),
                i/inventory.GetWidth());
            // Changed is found by reflection using its two-bool signature and is then invoked with
            // both arguments true.
            MethodInfo changed=AccessTools.Method(typeof(Inventory),"Changed",
                new[]{typeof(bool),typeof(bool)});
            changed.Invoke(inventory,new object[]{true,true});
            // The scan revision is bumped and the material cache invalidated only after the new
            // layout is applied.
            scanner.Revision++;InvalidateMaterials();Notify("Chest sorted. Item stacks and enchantments preserved.");return true;
        }catch(Exception exception){
            // On any exception each item gets its captured position back, then the container's
            // Save is invoked by reflection before the warning and notice.
            for(int i=0;i<items.Length;i++)items[i].m_gridPos=original[i];
            AccessTools.Method(typeof(Container),"Save").Invoke(chest,null);
            Logger.LogWarning("Chest sort cancelled: "+exception.Message);
            Notify("Could not sort this chest.");return false;
        }}
        /// <summary>
        /// The global switch defaults to true, while each fire's own state defaults to off because
        /// its ZDO bool is read with a false default.
        /// </summary>
        private void SetupAutoRefill(){fuelOwnership=new FuelOwnership(
            AutoFuelEligible);automaticRefill=Config.Bind("Refilling","EnableAutomaticRefill",true,
            "Allow Alt+Interact (normally Alt+E) to toggle each fire, torch or brazier. Default off per object. Runs while a player is within crafting range and has accessible loaded chests and inventory space.");}
        /// <summary>
        /// Attaches FireCreated to Fireplace.Awake through the plugin's Hook helper.
        /// </summary>
        private void InstallAutoRefillHooks(){Hook(typeof(Fireplace),"Awake",null,"FireCreated");}
        /// <summary>
        /// Skips fires with no valid network view. Otherwise it adds the fire to the registry,
        /// registers it with fuelOwnership and binds the toggle RPC, which carries the requesting
        /// player's id.
        /// </summary>
        private static void FireCreated(Fireplace __instance){if(Instance==null)return;ZNetView view=
            __instance.GetComponent<ZNetView>();if(view==null||!view.IsValid())return;
            Instance.fires.Add(__instance);Instance.fuelOwnership.Register(__instance);
            view.Register<long>(AutoFuelRpc,(sender,id)=>Instance.ToggleAutoFuel(__instance,sender,id));}
        /// <summary>
        /// Only the owner of the fire's view applies a toggle. The sender must own the named
        /// player's ZDO, and that player must be alive, within interact distance plus 1 (a 5 m
        /// reach allows 6 m) and have ward access at the fire.
        /// </summary>
        private void ToggleAutoFuel(Fireplace fire,long sender,long id){
            if(!automaticRefill.Value||fire==null||fire.m_infiniteFuel||!fire.m_canRefill)return;ZNetView view=
                fire.GetComponent<ZNetView>();Player player=Player.GetPlayer(id);ZNetView playerView=player==null?null:player.GetComponent<ZNetView>();
            if(view==null||!view.IsValid()||!view.IsOwner()||playerView==null||!playerView.IsValid()||playerView.GetZDO().GetOwner()!=sender||
                player.IsDead()||Vector3.Distance(player.transform.position,
                fire.transform.position)>player.m_maxInteractDistance+1f||
                !ChestOwnership.WardAccessAt(fire.transform.position,id))return;
            // Flips the shared ZDO flag, so every client reads the same on or off state.
            view.GetZDO().Set(AutoFuelKey,!view.GetZDO().GetBool(AutoFuelKey,false));
        }
        /// <summary>
        /// Adds the Alt + Use hint and the fire's current state to its hover text. Infinite or
        /// non-refillable fires are left unchanged.
        /// </summary>
        private static void FireHover(Fireplace __instance,ref string __result){Plugin plugin=Instance;ZNetView view=
            __instance.GetComponent<ZNetView>();if(plugin==null||!plugin.automaticRefill.Value||view==null||!view.IsValid()||!__instance.m_canRefill||__instance.m_infiniteFuel)return;
            __result+="\n[<color=yellow>Alt + Use</color>] Automatic fuel: <color="+
                (view.GetZDO().GetBool(AutoFuelKey,false)?"green>On":"grey>Off")+"</color>";
        }
        /// <summary>
        /// Fuel is rounded up before comparing: 5.2 becomes 6 and passes below a maximum of 10,
        /// while 9.1 becomes 10 and fails. The player must also be within the crafting pull radius
        /// and have ward access.
        /// </summary>
        private bool AutoFuelEligible(Fireplace fire,Player player){
            if(!automaticRefill.Value||player==null||player.IsDead()||fire==null||fire.m_infiniteFuel||
                !fire.m_canRefill||fire.m_fuelItem==null)return false;ZNetView view=fire.GetComponent<ZNetView>();
            return view!=null&&view.IsValid()&&view.GetZDO().GetBool(AutoFuelKey,false)&&Mathf.CeilToInt(
                view.GetZDO().GetFloat(ZDOVars.s_fuel,0f))<fire.m_maxFuel&&
                Vector3.Distance(player.transform.position,fire.transform.position)<=PullRadius(false)&&
                ChestOwnership.WardAccessAt(fire.transform.position,player.GetPlayerID());
        }
        /// <summary>
        /// Runs at most every 30 seconds and drops fires that are destroyed or have lost a valid
        /// network view.
        /// </summary>
        private void CleanFireRegistry(){
            if(Time.realtimeSinceStartup<nextFireCleanup)return;
            nextFireCleanup=Time.realtimeSinceStartup+30f;fires.RemoveWhere(f=>f==null||
                f.GetComponent<ZNetView>()==null||!f.GetComponent<ZNetView>().IsValid());
        }
        /// <summary>
        /// Scans at most every 3 seconds and only while storage and supply rules are ready and no
        /// other action is running.
        /// </summary>
        private void TickAutoFuel(){
            if(Time.realtimeSinceStartup<nextFuelScan)return;nextFuelScan=
                Time.realtimeSinceStartup+3f;Player player=Player.m_localPlayer;if(player==null||
                !StorageReady||!supplyReady||actionRunning||!ActionsAllowed())return;
            fires.RemoveWhere(f=>f==null||f.GetComponent<ZNetView>()==null||!f.GetComponent<ZNetView>().IsValid());
            Fireplace[] candidates=fires.ToArray();if(candidates.Length==0)return;
            // The cursor starts each scan where the last stopped and visits every candidate at
            // most once. With 3 fires and a cursor of 4 the order is indices 1, 2, 0. It wraps to
            // zero past one million.
            for(int n=0;n<candidates.Length;n++){Fireplace fire=candidates[fuelCursor++%candidates.Length];
                if(fuelCursor>1000000)fuelCursor=0;if(!AutoFuelEligible(fire,player))continue;
                // A fire needs at least one matching fuel item in nearby storage. actionRunning is
                // set before the coroutine starts, and the return limits each tick to one fire.
                if(NearbyMaterialCount(player,false,fire.m_fuelItem.m_itemData.m_shared.m_name,-1,
                    true)<=0)continue;actionRunning=true;
                StartCoroutine(AutoFuelOne(fire,player));return;}
        }
        /// <summary>
        /// Adds two checks to eligibility: the player must be the local player, and this client
        /// must own the fire's view.
        /// </summary>
        private bool AutoFuelReady(Fireplace fire,Player player){ZNetView view=
            FuelOwnership.View(fire);return player==Player.m_localPlayer&&AutoFuelEligible(fire,
                player)&&view.IsOwner();}
        /// <summary>
        /// Maps the changed inventory back to its container through the material index and
        /// invalidates that container's scan if one is found. Materials are invalidated in every
        /// case.
        /// </summary>
        private static void StorageContentsChanged(Inventory __instance){if(Instance!=null){
            Container changed=Instance.materialIndex.Changed(__instance);
            if(changed!=null)Instance.scanner.Invalidate(changed);
            Instance.InvalidateMaterials();}}
        /// <summary>
        /// Reseeds the scanner, rebuilds the index and invalidates every scan. nextScan set to 0
        /// with searchRequested queues the search refresh.
        /// </summary>
        private void RefreshStorageIndex(){scanner.Seed();materialIndex.Rebuild();scanner.InvalidateAll();
            searchRequested=true;nextScan=0;InvalidateMaterials();Notify("Storage index refreshed: "+materialIndex.ChestCount+
                " loaded containers. Search refresh queued.");}
        /// <summary>
        /// Chests come from an index lookup on the required prefabs, then are filtered by
        /// eligibility for this use and range. They are ordered by priority high to low, then
        /// distance, then identity compared ordinally as the final tie-break.
        /// </summary>
        private List<Container> MaterialCandidates(Player player,float range,StorageUse use,
            IEnumerable<Ingredient> requirements){
            return materialIndex.Find(requirements.Select(r=>r.Prefab)).Where(c=>ContainerStorage.Eligible(
                c,player,range,use)).OrderByDescending(ContainerStorage.Priority).ThenBy(c=>
                ContainerStorage.Distance(c,player)).ThenBy(ContainerStorage.Identity,StringComparer.Ordinal).ToList();}

        private void SetupActions(){
            depositKey=Config.Bind("Input","QuickDeposit",new KeyboardShortcut(KeyCode.Period),
                "Manual quick deposit. Suppressed while typing, using a menu or searching.");
            restockKey=Config.Bind("Input","Restock",new KeyboardShortcut(KeyCode.Comma),
                "Top up saved supply targets. Suppressed while typing, using a menu or searching.");
            noticeSeconds=Config.Bind("Feedback","DisplaySeconds",4f,
                "How long result text stays visible before fading. No confirmation window or extra click. Range: 1 to 10 seconds.");
            depositEquipment=Config.Bind("Quick Deposit","AllowEquipment",false,
                "Allow unequipped equipment to be deposited. Protected slots and blacklist still apply.");
            depositEnchanted=Config.Bind("Quick Deposit","AllowEnchanted",false,
                "Allow enchanted items to be deposited, preserving all item data. Equipment also requires AllowEquipment.");
            protectHotbar=Config.Bind("Quick Deposit","ProtectHotbar",true,
                "Never quick-deposit items from the first inventory row.");
        }
        /// <summary>
        /// Each blocking state (no player, dead player, chat focus, console, text input, menu,
        /// inventory screen, modal for this frame) is passed to StorageInput.Allowed.
        /// </summary>
        private bool ActionsAllowed(){Player player=Player.m_localPlayer;
            return StorageInput.Allowed(player!=null,player!=null&&player.IsDead(),Chat.instance!=null&&
                Chat.instance.HasFocus(),Console.IsVisible(),TextInput.IsVisible(),Menu.IsActive(),
                InventoryGui.IsVisible(),Modal.Blocks(Time.frameCount));}
        /// <summary>
        /// The deposit shortcut wins when both are pressed on the same frame.
        /// </summary>
        private void CheckActionKeys(){if(!ActionsAllowed())return;
            if(ShortcutDown(depositKey.Value))RequestStorageAction(StorageAction.QuickDeposit);
            else if(ShortcutDown(restockKey.Value))RequestStorageAction(StorageAction.Restock);}
        /// <summary>
        /// Checks run in order: server support, pending action, cooldown, then supply rules. The
        /// cooldown starts only when an action actually begins, so a rejected press does not extend
        /// it.
        /// </summary>
        private void RequestStorageAction(StorageAction action){
            if(!StorageReady){Notify("Waiting for the server's storage support. This mod is required on both client and server.");return;}
            if(actionRunning){Notify("Storage request pending…");return;}
            if(Time.realtimeSinceStartup<nextActionTime){Notify("Quick deposit and restock have a 3-second cooldown.");return;}
            if(!supplyReady){Notify("Saved storage rules need attention; no items moved.");return;}
            nextActionTime=Time.realtimeSinceStartup+3f;actionRunning=true;StartCoroutine(RunStorageAction(action));
        }
        /// <summary>
        /// The journal lives under the config folder, the mod folder, the world uid and the player
        /// id. It throws when no world is loaded.
        /// </summary>
        private TransferJournal Journal(Player player){
            if(WorldGenerator.instance==null||WorldGenerator.instance.m_world==null)
                throw new InvalidOperationException("World unavailable");
            return new TransferJournal(Path.Combine(Paths.ConfigPath,"VikingCraftingAndQuickDeposit",
                WorldGenerator.instance.m_world.m_uid.ToString(),player.GetPlayerID().ToString()));}
        /// <summary>
        /// A chest must be within range, pass the combined open-state check, have its effective
        /// position within the configured radius for this use, and be eligible. Ordering matches
        /// MaterialCandidates.
        /// </summary>
        private List<Container> AvailableStorage(Player player,float range,StorageUse use){
            return ChestScanner.Containers.Where(c=>ContainerStorage.Distance(c,player)<=range&&
                StorageInput.CombinedOpen(c.IsOpen()!=c.m_openedByPlayer)&&Vector3.Distance(
                ContainerStorage.EffectivePosition(c),player.transform.position)<=OpenRange(use)&&
                ContainerStorage.Eligible(c,player,range,use)).OrderByDescending(
                ContainerStorage.Priority).ThenBy(c=>ContainerStorage.Distance(c,player)).ThenBy(
                ContainerStorage.Identity,StringComparer.Ordinal).ToList();}
        /// <summary>
        /// The configured radius of a use: crafting and building pulls have their own.
        /// </summary>
        private float OpenRange(StorageUse use){return use==StorageUse.Craft?PullRadius(false):use==StorageUse.Build?PullRadius(true):Radius();}
        /// <summary>
        /// Restock plans from the saved supply rules. Deposit builds a policy from the three config
        /// switches and lets the supply rules adjust it before planning. Only the planned lines are
        /// returned.
        /// </summary>
        private IEnumerable<TransferLine> PlanStorage(StorageAction action,InventoryRecord carried,
            InventoryRecord chest){
            if(action==StorageAction.Restock)return RestockPlanner.Plan(carried,
                new[]{chest},supplies.Rules).Lines;
            DepositPolicy policy=new DepositPolicy{AllowEquipment=depositEquipment.Value,
                AllowEnchanted=depositEnchanted.Value,ProtectHotbar=protectHotbar.Value};
            supplies.Apply(policy);return DepositPlanner.Plan(carried,new[]{chest},policy).Lines;
        }
        internal void ShowStorageResult(StorageAction action,ResultState state,int items,
            int chests,IEnumerable<string> shortages=null){Notify(ResultText.Format(action,state,items,chests,shortages));}
        /// <summary>
        /// Display time is clamped to 1–10 seconds, and a missing, NaN or infinite setting falls
        /// back to 4. For example 25 becomes 10 and 0.5 becomes 1.
        /// </summary>
        private void Notify(string text){notice=text;noticeUntil=Time.realtimeSinceStartup+Mathf.Clamp(float.IsNaN(noticeSeconds==null?4f:noticeSeconds.Value)||float.IsInfinity(noticeSeconds==null?4f:noticeSeconds.Value)?4f:noticeSeconds.Value,1f,10f);}
        private void DrawNotice(){
            if(string.IsNullOrEmpty(notice)||Time.realtimeSinceStartup>=noticeUntil)return;Styles();
            Color old=GUI.color;Color oldText=GUI.contentColor;
            // Alpha fades out over the last 0.6 seconds, so 0.3 seconds left gives alpha 0.5. The
            // finally block restores the GUI colours even if drawing throws.
            try{float alpha=Mathf.Clamp01((noticeUntil-Time.realtimeSinceStartup)/.6f);GUI.color=new Color(1,1,1,alpha);GUI.contentColor=Color.white;
                // Width is 680 or the screen width minus a 32-pixel margin, whichever is smaller,
                // and the text sits 20% down from the top.
                float width=Math.Min(680,Screen.width-32);GUIStyle text=new GUIStyle(label){alignment=TextAnchor.MiddleCenter};
                GUI.Label(new Rect((Screen.width-width)/2,Screen.height*.2f,width,70),notice,text);
            }finally{GUI.color=old;GUI.contentColor=oldText;}}

        /// <summary>
        /// Anchors the button at the given point with a top pivot, so negative y offsets stack rows
        /// downward, and disables keyboard navigation. The label is inset 3 by 1 pixels, ignores
        /// raycasts so clicks reach the button, and shows text without rich-text parsing.
        /// </summary>
        private Button CreateChestControl(string name,Vector2 anchor,Vector2 offset,Vector2 size,out TMP_Text label,
            UnityEngine.Events.UnityAction action){GameObject button=new GameObject(name,typeof(RectTransform),
                typeof(CanvasRenderer),typeof(Image),typeof(Button));button.transform.SetParent(chestControls.transform,false);
            RectTransform rect=(RectTransform)button.transform;rect.anchorMin=rect.anchorMax=anchor;rect.pivot=new Vector2(anchor.x,1);
            rect.anchoredPosition=offset;rect.sizeDelta=size;Image image=button.GetComponent<Image>();image.color=new Color(.12f,.15f,.18f,.98f);
            Button command=button.GetComponent<Button>();command.targetGraphic=image;command.navigation=new Navigation{mode=Navigation.Mode.None};
            command.onClick.AddListener(action);
            GameObject text=new GameObject("Label",typeof(RectTransform),typeof(CanvasRenderer));
            text.transform.SetParent(button.transform,false);RectTransform textRect=(RectTransform)text.transform;
            textRect.anchorMin=Vector2.zero;textRect.anchorMax=Vector2.one;textRect.offsetMin=new Vector2(3,1);
            textRect.offsetMax=new Vector2(-3,-1);label=text.AddComponent<TextMeshProUGUI>();label.font=chestGui.m_containerName.font;
            label.fontSize=16;label.alignment=TextAlignmentOptions.Center;label.color=Color.white;
            label.raycastTarget=false;label.richText=false;return command;
        }
        /// <summary>
        /// The controls are rebuilt whenever the InventoryGui instance changes or they were
        /// destroyed, and are cleared when there is no GUI or local player.
        /// </summary>
        private void UpdateChestButton(){InventoryGui gui=InventoryGui.instance;if(gui==null||Player.m_localPlayer==null){DestroyChestButton();return;}
            if(chestGui!=gui||chestControls==null){DestroyChestButton();chestGui=gui;if(gui.m_container==null||gui.m_containerName==null)return;
                chestControls=new GameObject("VCQD_ChestRules",typeof(RectTransform));chestControls.transform.SetParent(gui.m_container,false);
                // The root stretches along the panel's bottom edge, with its top 8 pixels below
                // it.
                RectTransform root=(RectTransform)chestControls.transform;root.anchorMin=new Vector2(0,0);root.anchorMax=new Vector2(1,0);root.pivot=new Vector2(.5f,1);
                root.anchoredPosition=new Vector2(0,-8);root.sizeDelta=new Vector2(0,SearchRowHeight);
                // Rows sit 36 pixels apart with 32-high buttons: deposit top-left, crafting
                // top-right, building and sort on the left at −36 and −72. On the right of row two
                // are the minus at −182, the 138-wide priority box at −40 and the plus at 0.
                depositButton=CreateChestControl("Deposit",new Vector2(0,1),Vector2.zero,new Vector2(218,32),out depositLabel,
                    ()=>ToggleChestRule(0));
                craftButton=CreateChestControl("Crafting",new Vector2(1,1),Vector2.zero,new Vector2(218,32),out craftLabel,
                    ()=>ToggleChestRule(1));
                buildButton=CreateChestControl("Building",new Vector2(0,1),new Vector2(0,-36),new Vector2(218,32),out buildLabel,
                    ()=>ToggleChestRule(2));
                sortButton=CreateChestControl("Sort",new Vector2(0,1),new Vector2(0,-72),new Vector2(218,32),out TMP_Text sortLabel,
                    ()=>{Container selected=EditableChest();if(selected!=null)SortChest(selected);});
                sortLabel.text="Sort chest";
                priorityDown=CreateChestControl("LowerPriority",new Vector2(1,1),new Vector2(-182,-36),
                    new Vector2(36,32),out TMP_Text down,()=>ChangePriority(-1));down.text="−";
                priorityUp=CreateChestControl("RaisePriority",new Vector2(1,1),new Vector2(0,-36),
                    new Vector2(36,32),out TMP_Text up,()=>ChangePriority(1));up.text="+";
                Button priorityBox=CreateChestControl("Priority",new Vector2(1,1),new Vector2(-40,-36),
                    new Vector2(138,32),out TMP_Text priorityText,()=>{});
                // The priority box is a non-interactive display, and its label is kept for
                // refresh.
                priorityBox.interactable=false;priorityLabel=priorityText;}
            // The shown chest is read by reflection from the GUI each refresh. Controls hide
            // unless the inventory and chest panel are visible and the chest is accessible within
            // range.
            displayedChest=CurrentChest==null?null:CurrentChest.GetValue(gui) as Container;
            bool open=InventoryGui.IsVisible()&&gui.m_container.gameObject.activeInHierarchy&&
                displayedChest!=null&&ChestScanner.Accessible(displayedChest,Player.m_localPlayer,Radius());
            chestControls.SetActive(open);if(!open)return;
            sortButton.interactable=!actionRunning&&EditableChest()!=null;
            bool editable=(ContainerStorage.CanSetDeposit(displayedChest,Player.m_localPlayer)||
                CanEditShared(displayedChest))&&!Modal.IsOpen;
            buildButton.interactable=craftButton.interactable=depositButton.interactable=editable;
            int priority=ContainerStorage.Priority(displayedChest);
            // Keeps priority within −10 to 10 by disabling the button that would leave the range.
            priorityDown.interactable=editable&&priority>-10;priorityUp.interactable=editable&&priority<10;
            depositLabel.text="Quick deposit: "+(ContainerStorage.DepositEnabled(displayedChest)?"On":"Off");
            craftLabel.text="Crafting pulls: "+(ContainerStorage.PullEnabled(displayedChest,false)?"On":"Off");
            buildLabel.text="Building pulls: "+(ContainerStorage.PullEnabled(displayedChest,true)?"On":"Off");
            priorityLabel.text="Priority: "+priority;
        }
        /// <summary>
        /// Re-reads the GUI's current chest and requires it to match the refreshed displayedChest,
        /// so a click acts only on the chest whose state the buttons show.
        /// </summary>
        private Container EditableChest(){Container chest=chestGui==null||CurrentChest==null?null:CurrentChest.GetValue(chestGui) as Container;
            return chest!=null&&chest==displayedChest&&!Modal.IsOpen&&(ContainerStorage.CanSetDeposit(
                chest,Player.m_localPlayer)||CanEditShared(chest))?chest:null;}
        /// <summary>
        /// Rule 0 toggles quick deposit, 1 toggles crafting pulls and 2 toggles building pulls.
        /// Shared chests are changed through the queued setting path.
        /// </summary>
        private void ToggleChestRule(int rule){Container chest=EditableChest();if(chest==null)return;
            if(ViewingShared(chest)){
                QueueSharedSetting(chest,c=>rule==0?ContainerStorage.SetDeposit(c,Player.m_localPlayer,
                    !ContainerStorage.DepositEnabled(c)):ContainerStorage.SetPull(c,Player.m_localPlayer,
                    rule==2,!ContainerStorage.PullEnabled(c,rule==2)));return;}
            bool success=rule==0?ContainerStorage.SetDeposit(chest,Player.m_localPlayer,
                !ContainerStorage.DepositEnabled(chest)):ContainerStorage.SetPull(chest,
                Player.m_localPlayer,rule==2,!ContainerStorage.PullEnabled(chest,rule==2));
            // The revision bump and refresh happen whether or not the change succeeded.
            if(!success)Notify("Chest changed or is unavailable. Reopen it to change its rules.");scanner.Revision++;UpdateChestButton();}
        /// <summary>
        /// Adds amount to the chest's current priority, queueing the change for shared chests.
        /// </summary>
        private void ChangePriority(int amount){Container chest=EditableChest();if(chest==null)return;
            if(ViewingShared(chest)){QueueSharedSetting(chest,c=>ContainerStorage.SetPriority(c,Player.m_localPlayer,
                ContainerStorage.Priority(c)+amount));return;}
            ContainerStorage.SetPriority(chest,Player.m_localPlayer,
                ContainerStorage.Priority(chest)+amount);scanner.Revision++;UpdateChestButton();}
        /// <summary>
        /// Clearing chestGui forces the next UpdateChestButton to rebuild the controls.
        /// </summary>
        private void DestroyChestButton(){if(chestControls!=null)Destroy(chestControls);chestControls=null;chestGui=null;displayedChest=null;}
    }
}
