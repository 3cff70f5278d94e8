/*
 * Keeps the game's HUD windows in step with game state once per update and turns HUD callbacks
 * back into game actions. Most window methods follow one pattern: an open flag is compared with a
 * shown flag to call HudBridge.Show or Hide on change, and showing clears a key string. While the
 * window is open, a string key is built from the data it displays, and a snapshot is posted only
 * when that key differs from the last one sent. SyncAllStates runs every window pass in a fixed
 * order, and ResetSyncState clears the shown flags so the next pass reopens and re-sends windows
 * whose open flags are still set. The snapshot builders share HashSets of icon keys already sent,
 * so icon pixels go to the HUD only the first time each key appears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Imaging;
using Models;
using Ui;

namespace Client;

public partial class MainGame : Game
{
    /// <summary>
    /// Drives two windows, "club" and "clubmgr", each with its own shown flag and key, so either
    /// can be open alone.
    /// </summary>
    private void SyncClubState()
    {
        if ( this.clubOpen != this.clubShown )
        {
            this.clubShown = this.clubOpen;
            if ( this.clubOpen )
            {
                // Clearing the key guarantees the first pass after opening differs from it and
                // posts data to the new form.
                this.clubKey = "";
                HudBridge.Show( "club", () => new ClubManagerForm() );
            }
            else
            {
                HudBridge.Hide( "club" );
            }
        }
        // The key lists each member as Item1:Item2:Item5, then "//", then each list entry as
        // Item1:Item2. The separator keeps the two sections apart, so an entry moving from one
        // list to the other still changes the key.
        if ( this.clubOpen && HudBridge.IsOpen( "club" ) )
        {
            var sb = new System.Text.StringBuilder();
            foreach (var p in this.clubMembers)
                sb.Append(p.Item1).Append(':').Append(p.Item2).Append(':').Append(p.Item5).Append('|');
            sb.Append("//");
            foreach (var w in this.clubList)
                sb.Append(w.Item1).Append(':').Append(w.Item2).Append('|');

            string s = sb.ToString();
            if ( s != this.clubKey )
            {
                this.clubKey = s;
                // A member row is flagged when its fifth field equals the localized form of this
                // fixed label.
                string myId = this.Localize("방장");

                var participants = new List<ClubRow>(this.clubMembers.Count);
                foreach (var p in this.clubMembers)
                    participants.Add(new ClubRow(p.Item1, p.Item2, p.Item5, p.Item5 == myId));

                var unlocked = new List<ClubRow>(this.clubList.Count);
                foreach (var w in this.clubList)
                    unlocked.Add(new ClubRow(w.Item1, w.Item2, "", false));

                var clubs = new ClubSnapshot(participants, unlocked);
                // The lambda captures the local snapshot, so the form receives the lists as built
                // on this pass.
                HudBridge.Post<ClubManagerForm>( "club", form => form.Apply( clubs ) );
            }
        }

        if ( this.clubManagerOpen != this.clubManagerShown )
        {
            this.clubManagerShown = this.clubManagerOpen;
            if ( this.clubManagerOpen )
            {
                this.clubManagerKey = "";
                HudBridge.Show( "clubmgr", () => new ControlPanel2() );
            }
            else
            {
                HudBridge.Hide( "clubmgr" );
            }
        }
        if ( this.clubManagerOpen && HudBridge.IsOpen( "clubmgr" ) )
        {
            // rem is the whole seconds left before closureDeadline, floored at 0, or -1 when no
            // deadline is set (negative). The key holds rem/60, so the panel is re-posted once per
            // minute. For example, with a deadline at 500 and 380 seconds elapsed, rem is 120 and
            // the key part is 2.
            int rem = this.closureDeadline >= 0f ? (int) Math.Max( 0f, this.closureDeadline - this.elapsedSeconds ) : -1;

            var sb = new System.Text.StringBuilder();
            sb.Append(this.clubId).Append('|').Append(this.clubName).Append('|')
              .Append(this.isClubOwner ? 1 : 0).Append(this.fontReady ? 1 : 0).Append(this.isClubManager ? 1 : 0).Append('|')
              .Append(rem >= 0 ? rem / 60 : -1);

            foreach (var p in this.clubManagers)
                sb.Append('|').Append(p.Item1).Append(':').Append(p.Item2);

            string s = sb.ToString();
            if ( s != this.clubManagerKey )
            {
                this.clubManagerKey = s;

                var players = new List<NamedItem>(this.clubManagers.Count);
                foreach (var p in this.clubManagers)
                    players.Add(new NamedItem(p.Item1, p.Item2));

                // The snapshot carries rem in seconds, but a new value reaches the panel only when
                // the minute count or another key field changes.
                var info = new ClubSnapshot2(this.clubId, this.clubName, this.isClubOwner, this.fontReady, this.isClubManager, rem, players);
                HudBridge.Post<ControlPanel2>( "clubmgr", panel => panel.Apply( info ) );
            }
        }
    }

    private void SyncApartmentState()
    {
        if ( this.isHousingOpen != this.apartmentShown )
        {
            this.apartmentShown = this.isHousingOpen;
            if ( this.isHousingOpen )
            {
                this.apartmentKey = "";
                HudBridge.Show( "apart", () => new RoomImagePanel() );
            }
            else
            {
                HudBridge.Hide( "apart" );
            }
        }
        // Returns until both the game flag and HudBridge report the window open, so data is never
        // posted to a form that does not exist yet.
        if ( !this.isHousingOpen || !HudBridge.IsOpen( "apart" ) )
            return;
            
        // Only these five values form the key. A change to roomCodes or roomPrices alone does not
        // re-post.
        string key = $"{( this.hasRoom ? 1 : 0 )}|{this.homeNumber}|{this.selectedRoomCode}|{( this.isHomeInThisLobby ? 1 : 0 )}|{this.languageCode}";
        if ( key == this.apartmentKey )
            return;
            
        this.apartmentKey = key;
        
        var ifcs = new List<ApartRoom>(this.roomCodes.Length);
        // roomPrices is indexed in step with roomCodes and must have at least as many entries.
        for ( int i = 0; i < this.roomCodes.Length; i++ )
            ifcs.Add(new ApartRoom(this.Localize(this.roomCodes[i]), this.roomPrices[i], this.GetRoomCode(i)));

        var apart = new ApartSnapshot(this.hasRoom, this.homeNumber, this.selectedRoomCode, this.isHomeInThisLobby, ifcs);
        HudBridge.Post<RoomImagePanel>( "apart", panel => panel.SetRoom( apart ) );
    }

    private void SyncLanguageState()
    {
        if ( this.languageOpen != this.languageShown )
        {
            this.languageShown = this.languageOpen;
            if ( this.languageOpen )
            {
                this.languageKey = "";
                HudBridge.Show( "lang", () => new LanguagePanel() );
            }
            else
            {
                HudBridge.Hide( "lang" );
            }
        }
        if ( !this.languageOpen || !HudBridge.IsOpen( "lang" ) )
            return;
            
        string cur = this.GetLanguageStatusText();
        // Joining the code and the status text means a change to either re-posts the panel.
        string key = this.languageCode + "|" + cur;
        if ( key == this.languageKey )
            return;
            
        this.languageKey = key;
        
        var lang = new LangSnapshot(this.languageCode, cur);
        HudBridge.Post<LanguagePanel>( "lang", panel => panel.SelectLanguage( lang ) );
    }

    private void SyncLogoutState()
    {
        if ( this.isLogoutPromptOpen != this.logoutShown )
        {
            this.logoutShown = this.isLogoutPromptOpen;
            if ( this.isLogoutPromptOpen )
            {
                this.logoutKey = "";
                HudBridge.Show( "logout", () => new ToolbarPanel() );
            }
            else
            {
                HudBridge.Hide( "logout" );
            }
        }
        if ( !this.isLogoutPromptOpen || !HudBridge.IsOpen( "logout" ) )
            return;
            
        bool guest = this.IsGuest();
        // The key reduces to one character, so the panel is posted once per open and again only
        // when guest status flips.
        string key = guest ? "g" : "a";
        if ( key == this.logoutKey )
            return;
            
        this.logoutKey = key;
        
        HudBridge.Post<ToolbarPanel>( "logout", panel => panel.SetGuest( guest ) );
    }

    private void SyncPlaceConfirmState()
    {
        // This window has no separate open flag. It is open exactly while activeStack is non-null.
        bool open = this.activeStack != null;
        if ( open != this.placeConfirmShown )
        {
            this.placeConfirmShown = open;
            if ( open )
            {
                this.placeConfirmKey = "";
                HudBridge.Show( "placeconfirm", () => new PlaceConfirmPanel() );
            }
            else
            {
                HudBridge.Hide( "placeconfirm" );
            }
        }
        var pc = this.activeStack;
        if ( pc == null || !HudBridge.IsOpen( "placeconfirm" ) )
            return;
            
        // The pending cell is part of the key, so moving the target cell re-posts the panel even
        // though it only receives the item name.
        string pcK = $"{pc.Id}|{pc.Name}|{this.pendingCellX},{this.pendingCellY}";
        if ( pcK == this.placeConfirmKey )
            return;
            
        this.placeConfirmKey = pcK;
        
        string itemName = pc.Name;
        HudBridge.Post<PlaceConfirmPanel>( "placeconfirm", panel => panel.SetItemName( itemName ) );
    }

    /// <summary>
    /// Schedules a context menu for queuedObject through MenuFactory instead of HudBridge, and
    /// remembers the object id so the same object is not rebuilt.
    /// </summary>
    private void SyncMapItemMenu()
    {
        // When this check returns true the method does nothing, and lastMenuObjectId is left as it
        // was.
        if ( this.IsMapItemMenuSupported( "mapitemmenu" ) )
            return;
        var m = this.queuedObject;
        if ( m == null )
        {
            // The menu is refreshed once, when the queued object goes away, and 0 marks that no
            // menu object is recorded.
            if ( this.lastMenuObjectId != 0L )
            {
                this.lastMenuObjectId = 0L;
                MenuFactory.Refresh();
            }
            return;
        }

        // 같은 목록으로 재구성하지 않는다.
        if ( this.lastMenuObjectId == m.Id )
            return;
        this.lastMenuObjectId = m.Id;

        bool toggled = this.IsPrimaryEvent( m );
        // The event lookup runs only for objects where IsPrimaryEvent is false. Otherwise a
        // default record is used.
        var sub = toggled ? default(global::b.AssetHost.EventRecord) : this.assetHost.FindEvent( m );
        bool hasSub = !toggled && sub.GetId() >= 0;
        bool adminLabel = this.IsSecondaryEvent( m );
        // previewDecor is 0 for primary or secondary events, so the preview flag passed below is
        // true for them. Otherwise it depends on the found event's decor being non-negative.
        int previewDecor = ( toggled || adminLabel ) ? 0 : sub.GetDecor();
        var win = this.Window.ClientBounds;
        // The anchor is in screen coordinates: the window's client origin plus TargetPosition
        // truncated to int.
        var anchor = new System.Drawing.Point(win.X + (int) this.TargetPosition.X, win.Y + (int) this.TargetPosition.Y);
        // The first label string is used when the chosen condition holds, else the second.
        // Secondary events test lastKeyCode against 28, primary events test m.State == 0, and all
        // other objects use the found event's IsOn.
        var label = ( adminLabel ? this.lastKeyCode != 28 : toggled ? m.State == 0 : sub.IsOn() )
            ? "켜기"
            : "끄기";
        MenuFactory.ScheduleItem( new MapItemMenuSnap( m.Id, m.Name, hasSub, previewDecor >= 0, anchor, label ) );
    }

    private void SyncMinigameState()
    {
        // The window shows only while requests are pending and "minigame" is among MenuKeys.
        // Hiding also drops any snapshot not yet sent.
        if ( this.pendingRequests == 0 || !this.MenuKeys.Contains( "minigame" ) )
        {
            if ( this.minigameShown )
            {
                this.minigameShown = false;
                this.minigameSent = false;
                this.pendingMinigame = null;
                HudBridge.Hide( "minigame" );
            }
            return;
        }
        if ( !this.minigameShown )
        {
            this.minigameShown = true;
            this.minigameSent = false;
            // The avatar snapshot is built once, at show time, and is not refreshed while the
            // window stays open.
            this.pendingMinigame = this.BuildAvatarSnapshot();
            HudBridge.Show( "minigame", () => new MinigamePanel() );
        }
        // minigameSent makes the post happen once per showing. If the form is not open yet, the
        // snapshot waits for a later pass.
        if ( this.minigameSent || this.pendingMinigame == null )
            return;
        if ( !HudBridge.IsOpen( "minigame" ) )
            return;

        var minigame = this.pendingMinigame;
        this.minigameSent = true;
        this.pendingMinigame = null;
        HudBridge.Post<MinigamePanel>( "minigame", panel => panel.Apply( minigame ) );
    }

    private void SyncActiveState()
    {
        // CaptchaActive is mirrored every pass. Begin and Focus run only on the rising edge and
        // End only on the falling edge, tracked by captchaShown.
        HudBridge.CaptchaActive = this.isCaptchaActive;
        if ( this.isCaptchaActive && !this.captchaShown )
        {
            this.captchaShown = true;
            HudBridge.BeginCaptcha();
            HudBridge.FocusCaptcha();
        }
        else if ( !this.isCaptchaActive && this.captchaShown )
        {
            this.captchaShown = false;
            HudBridge.EndCaptcha();
        }
    }

    private void SyncVillaTradeState()
    {
        if ( this.tradeActive != this.villaTradeShown )
        {
            this.villaTradeShown = this.tradeActive;
            if ( this.tradeActive )
            {
                this.villaTradeKey = "";
                HudBridge.Show( "villatrade", () => new VillaTradePanel() );
            }
            else
            {
                HudBridge.Hide( "villatrade" );
            }
        }
        if ( !this.tradeActive || !HudBridge.IsOpen( "villatrade" ) )
            return;
            
        var wants = this.GetNearbyTraders();
        // The key starts with tradeAmount and appends UserNo:Name for each nearby trader. For
        // example, amount 500 with trader 12 named A gives "500|12:A".
        var sb = new System.Text.StringBuilder().Append(this.tradeAmount);
        var trWants = new List<TradeWant>(wants.Count);
        foreach ( var w in wants )
        {
            sb.Append('|').Append(w.UserNo).Append(':').Append(w.Name);
            trWants.Add(new TradeWant(w.UserNo, w.Name));
        }
            
        string key = sb.ToString();
        if ( key == this.villaTradeKey )
            return;
            
        this.villaTradeKey = key;
        
        var trade = new VillaTradeSnapshot(trWants, this.tradeAmount);
        HudBridge.Post<VillaTradePanel>( "villatrade", panel => panel.Apply( trade ) );
    }

    private void SyncOutskirtsState()
    {
        // Nothing happens when visibility is unchanged and either the neighbors are not loaded or
        // neighborRefreshCount matches the version last posted. Otherwise the window is shown and
        // re-posted, or hidden.
        if ( this.neighborsLoaded == this.outskirtsShown )
        {
            if ( !this.neighborsLoaded || this.neighborRefreshCount == this.outskirtsVersion )
                return;
        }
        this.outskirtsShown = this.neighborsLoaded;
        if ( !this.neighborsLoaded )
        {
            HudBridge.Hide( "outskirts" );
            return;
        }
        // Recording the refresh count here is what stops the list being re-posted on later passes
        // until neighbors are refreshed again.
        this.outskirtsVersion = this.neighborRefreshCount;
        var outskirtsZones = new List<NumberedLabel>(this.MenuItems.Count);
        foreach ( var z in this.MenuItems )
            outskirtsZones.Add(new NumberedLabel(z.GetNumber(), this.WithSuffix(z.GetName(), z.GetOwner())));
        // Show is called on every refresh, not only when the window first appears, and is followed
        // directly by the post. There is no IsOpen check here.
        HudBridge.Show( "outskirts", () => new OutskirtsPanel() );
        HudBridge.Post<OutskirtsPanel>( "outskirts", panel => panel.Apply( outskirtsZones ) );
    }

    private void SyncJoystickState()
    {
        // When the gate's Update2 returns true, both caches are reset: an empty key and sprite id
        // -1 force the roster and sprite to be sent again.
        if ( this.petWindowGate.Update2( this.hasSelection, () => new LabPanel() ) )
        {
            this.petKey = "";
            this.petSpriteShown = -1;
        }
        if ( !this.hasSelection || !HudBridge.IsOpen( "joymon" ) )
            return;
            
        // The key covers every pet field the roster view shows. cooldownSeconds enters as whole
        // minutes, so the roster is not re-posted on every second of a cooldown.
        var j = new System.Text.StringBuilder().Append(this.petName).Append('|')
            .Append(this.petLevel).Append('|')
            .Append(this.petSpriteId).Append('|')
            .Append(this.stateLabel).Append('|')
            .Append(this.fullness).Append(',')
            .Append(this.fatigue).Append(',')
            .Append(this.happiness).Append(',')
            .Append(this.wellness).Append('|')
            .Append(this.intelligence).Append(',')
            .Append(this.strength).Append(',')
            .Append(this.agility).Append(',')
            .Append(this.sensibility).Append(',')
            .Append(this.charm).Append('|')
            .Append(this.currentHealth).Append('/')
            .Append(this.maxHealth).Append('|')
            .Append(this.hygiene).Append(',')
            .Append(this.mood).Append(',')
            .Append(this.affection).Append('|')
            .Append(this.isHatched ? 1 : 0).Append(this.isSleeping ? 1 : 0).Append(this.isHungry ? 1 : 0).Append(this.isFollowing ? 1 : 0)
            .Append(this.isSick ? 1 : 0).Append(this.isAway ? 1 : 0).Append(this.isOwned ? 1 : 0).Append('|')
            .Append(this.petAge).Append('|')
            .Append(this.cooldownSeconds / 60).Append('|')
            .Append(this.petTitle).Append('|')
            .Append(this.statusMessage2).Append('|')
            .Append(this.inventory.GetRevision()).Append('|')
            .Append(this.selectedItemId2).Append('|')
            .Append(string.Join(",", this.equippedIds));
        // Each indexed item adds index:id:quantity, so a change to any slot's contents changes the
        // key.
        foreach ( var wv in this.ItemsByIndex )
            j.Append('|').Append(wv.Key).Append(':').Append(wv.Value.Id).Append(':').Append(wv.Value.Quantity);
        string key = j.ToString();
        if ( key != this.petKey )
        {
            this.petKey = key;
            var roster = this.BuildPetRosterView();
            HudBridge.Post<LabPanel>( "joymon", panel => panel.ApplyRoster( roster ) );
        }
        if ( this.petSpriteShown != this.petSpriteId )
        {
            this.petSpriteShown = this.petSpriteId;
            // Copying petSpriteId into a local fixes which sprite the draw callback renders, even
            // if the field changes later.
            int spriteId = this.petSpriteId;
            var sprite = this.AddReceiptListener( rect => this.DrawPetSprite( rect, spriteId ) );
            HudBridge.Post<LabPanel>( "joymon", panel => panel.SetSourceImage( sprite ) );
        }
    }

    private void SyncLabsState()
    {
        if ( this.isLabMode != this.labsShown )
        {
            this.labsShown = this.isLabMode;
            if ( this.isLabMode )
            {
                this.labsKey = "";
                HudBridge.Show( "labs", () => new OptionsPanel2() );
            }
            else
            {
                HudBridge.Hide( "labs" );
            }
        }
        if ( !this.isLabMode || !HudBridge.IsOpen( "labs" ) )
            return;
            
        // The rows are rebuilt on every open pass. They are posted only when the key changes.
        List<LabRow> labitems = new();
        var sb = new System.Text.StringBuilder().Append(this.languageCode);
        foreach (var r in this.EnumerateSettings())
        {
            bool ok = this.IsSettingActive(r);
            // Only slider settings carry a value. Others use 0, so in the key a setting
            // contributes key, 1 or 0 for active, then :value, for example "x1:3".
            int cost = r.IsSlider() ? this.GetSettingValue(r.GetKey()) : 0;
            labitems.Add(new LabRow(r.GetKey(), this.Localize(r.GetLabel()), this.Localize(r.GetDescription()), ok, r.IsSlider(), r.GetMin(), r.GetMax(), cost));
            sb.Append('|').Append(r.GetKey()).Append(ok ? '1' : '0').Append(':').Append(cost);
        }
        
        string key = sb.ToString();
        if ( key == this.labsKey )
            return;
            
        this.labsKey = key;
        
        var labs = new LabsSnapshot(labitems);
        HudBridge.Post<OptionsPanel2>( "labs", panel => panel.UpdateRows( labs ) );
    }

    private void SyncAllStates()
    {
        this.SyncTradeWindow();
        this.SyncShopWindow();
        this.SyncStallManageWindow();
        this.SyncCraftWindow();
        this.SyncRefineWindow();
        this.SyncRecolorWindow();
        this.SyncJobNpcWindow();
        this.SyncStorageWindow();
        this.SyncResellWindow();
        this.SyncCashShopWindow();
        this.SyncAwardWindow();
        this.SyncProfileWindow();
        this.SyncRequestWindow();
        this.SyncReportWindow();
        this.SyncMemoWindow();
        this.SyncBlockWindow();
        this.SyncHideWordsWindow();
        this.SyncFamilyWindow();
        this.SyncClubState();
        this.SyncApartmentState();
        this.SyncLanguageState();
        this.SyncLogoutState();
        this.SyncPlaceConfirmState();
        this.SyncMapItemMenu();
        this.SyncMinigameState();
        this.SyncVillaTradeState();
        this.SyncOutskirtsState();
        this.SyncJoystickState();
        this.SyncActiveState();
        this.SyncLabsState();
    }

    /// <summary>
    /// Only shown flags, sentinels and send caches are reset here. Open flags stay as they are, so
    /// the next SyncAllStates reopens any window that is still meant to be open.
    /// </summary>
    private void ResetSyncState()
    {
        this.tradeShown = false;
        this.shopShown = false;
        this.stallManageShown = false;
        this.craftShown = false;
        this.refineShown = false;
        this.recolorShown = false;
        this.jobNpcShown = false;
        this.storageShown = false;
        this.resellShown = false;
        this.cashShopShown = false;
        this.awardShown = false;
        this.profileShown = false;
        this.minigameShown = false;
        this.minigameSent = false;
        this.pendingMinigame = null;
        this.requestShown = false;
        this.clubShown = false;
        this.clubManagerShown = false;
        this.apartmentShown = false;
        this.languageShown = false;
        this.logoutShown = false;
        this.placeConfirmShown = false;
        this.lastSyncStamp = 0;
        this.villaTradeShown = false;
        this.outskirtsShown = false;
        this.labsShown = false;
        this.labsKey = "";
        // -1, like the empty strings for labsKey and lastInventoryKey, cannot match a real
        // recorded state, so the next comparison sees a change.
        this.lastJobState = -1;
        this.StatusMessage = "";
        // Emptying the sent-icon sets makes the next snapshots carry every icon again.
        this.sentAwardIcons.Clear();
        this.lastInventoryKey = "";
        this.sentInventoryIcons.Clear();
    }

    /// <summary>
    /// Items that share sprite, dye state and colour share one icon key, for example "hat|1|3", so
    /// their pixels are rendered and sent once.
    /// </summary>
    internal static string BuildItemKey(global::b.Item i) => $"{i.SpriteName}|{( i.IsDyed ? 1 : 0 )}|{i.ColorCode}";

    /// <summary>
    /// Looks up the badge texture by the first name, then by the second, and returns the key that
    /// matched, or "" if neither matched or no badge images are loaded. Pixels are rendered into
    /// icons only when the key is new to hashSet.
    /// </summary>
    private string RegisterIcon(string s, string s1, HashSet<string> hashSet, Dictionary<string, IconPixels> icons)
    {
        if (this.badgeImages == null)
            return "";

        Texture2D t = this.badgeImages.Get(s);
        string key = s;
        if (t == null)
        {
            t = this.badgeImages.Get(s1);
            key = s1;
        }

        if (t == null)
            return "";
        // hashSet spans snapshots while icons is per snapshot, so icons holds only the keys the
        // receiver has not had yet.
        if (hashSet.Add(key))
            icons[key] = this.RenderIconTexture(t);
        return key;
    }

    internal InvItem ToItemData(global::b.Item i, HashSet<string> hashSet, Dictionary<string, IconPixels> icons)
    {
        string key = BuildItemKey(i);
        // Same rule as RegisterIcon: the item icon is rendered only the first time its key is
        // added to the shared set.
        if (hashSet.Add(key))
            icons[key] = this.RenderItemIcon(i);
        return new InvItem(i.Id, i.Slot, i.Quantity, i.Name, this.BuildItemTooltip(i), key, i.Tint, this.IsWornItem(i), i.DefinitionId, i.MaxStack, i.IsLocked);
    }

    internal InvSnapshot BuildItemSnapshot(HashSet<string> knownIconKeys)
    {
        var itemList = new List<InvItem>(this.inventory.GetCount());
        var icons = new Dictionary<string, IconPixels>();
        foreach (var i in this.inventory.GetItems())
            itemList.Add(this.ToItemData(i, knownIconKeys, icons));
        // Capacity is clamped to 1..60, so 0 becomes 1 and 80 becomes 60. The expand cost is sent
        // as 0 when the inventory cannot be expanded.
        var items = new InvSnapshot(Math.Clamp(this.inventory.Capacity, 1, 60), itemList, icons, this.CanExpandInventory() ? this.inventory.ExpandCost : 0);

        return items;
    }

    internal void ForwardEntityId( long id )
    {
        // Unlike the Listener?. forwards below, this one is guarded by IsConnected and calls
        // Listener directly.
        if ( !this.IsConnected() )
            return;
        this.Listener.RemoveEntity( id );
    }

    private JobSnapshot BuildFloorPlan()
    {
        var catLines = new List<JobRow>(this.jobs.Count);
        var catIconsSend = new Dictionary<string, IconPixels>();
        foreach ( var ce in this.jobs )
        {
            catLines.Add(new JobRow(ce.JobId, ce.Tag, ce.Height, ce.OffsetX, ce.Tier, ce.Padding));
            // The first index is JobId-1 plus 7 per tier step, with the tier clamped to 1..5, and
            // the second is JobId-1+21. For JobId 2 and tier 3 these are 15 and 22.
            this.CollectSheetIcon( "c0007", ce.JobId - 1 + ( Math.Clamp( ce.Tier, 1, 5 ) - 1 ) * 7, ce.JobId - 1 + 21, catIconsSend );
            // Each job adds two "j0022" indices, JobId*2+8 and JobId*2+9: 12 and 13 for JobId 2.
            // Indices 24 and 25 are added once after the loop.
            this.CollectSheetIcon( "j0022", ce.JobId * 2 + 8, -1, catIconsSend );
            this.CollectSheetIcon( "j0022", ce.JobId * 2 + 9, -1, catIconsSend );
        }
        this.CollectSheetIcon( "j0022", 24, -1, catIconsSend );
        this.CollectSheetIcon( "j0022", 25, -1, catIconsSend );
        var catalogSend = new JobSnapshot(this.jobId, this.jobsLoaded, this.hasCookbook, catLines, catIconsSend, this.CollectKnownJobs());
        return catalogSend;
    }

    private MapMarkers BuildMapLabels()
    {
        // Each marker is a point, a type and a name. Favorites get 1, or 2 when broken; objects of
        // Kind 5 get 3; friends on the map get 2 when online, else 1.
        var visuals = new List<(System.Drawing.PointF, int, string)>();
        var placedIds = new HashSet<string>(StringComparer.Ordinal);
        var activeIds = new HashSet<string>(StringComparer.Ordinal);
        foreach ( var p in this.friendBook.Friends )
        {
            placedIds.Add(p.Name);
            if ( p.IsOnline )
                activeIds.Add(p.Name);
        }

        var added = new HashSet<string>(StringComparer.Ordinal);
        // Favorites with an empty id or the player's own name are skipped, and added drops repeats
        // of the same id.
        foreach ( var (id, tx, ty, broken) in this.Favorites )
        {
            if ( id.Length == 0 || id == this.playerName )
                continue;
            if ( !added.Add( id ) )
                continue;
            var wpos = this.ToGridPoint( tx, ty );
            visuals.Add( ( new System.Drawing.PointF( wpos.X, wpos.Y ), broken ? 2 : 1, id ) );
        }
        foreach ( var b in this.ObjectsById.Values )
        {
            if (b.Name.Length == 0)
                continue;
            var wpos = this.ToWorldPoint(b.Motion.GetPosition().X, b.Motion.GetPosition().Y);
            // Kind 5 objects bypass the added set, so they are always marked. Other objects need a
            // positive UserNo, must be in the friend list and must not already be marked by a
            // favorite.
            if (b.Kind == 5)
                visuals.Add((new System.Drawing.PointF(wpos.X, wpos.Y), 3, b.Name));
            else if (b.UserNo > 0 && placedIds.Contains(b.Name) && added.Add(b.Name))
                visuals.Add((new System.Drawing.PointF(wpos.X, wpos.Y), activeIds.Contains(b.Name) ? 2 : 1, b.Name));
        }

        var playerWpos = this.ToWorldPoint(this.playerMotion.GetPosition().X, this.playerMotion.GetPosition().Y);
        var sync = new MapMarkers(new System.Drawing.PointF(playerWpos.X, playerWpos.Y), visuals);
        return sync;
    }

    /// <summary>
    /// Builds the profile snapshot and returns through key a string of its displayed fields plus an
    /// award signature, which callers can compare to skip re-sending.
    /// </summary>
    private MyInfoSnapshot BuildHouseholdInfo(out string key)
    {
        // With a grade name the level reads as the localized grade and a step of at least 1.
        // Otherwise it reads as "Lv." plus the numeric level.
        string lv = this.gradeName.Length > 0
            ? this.FormatText("{0} {1}단계", new object[] { this.Localize(this.gradeName), Math.Max(1, this.gradeStep) })
            : $"Lv.{this.level}";
        // When the box's Title is the player, Body is shown, else Title, so the entry names the
        // other party. A null box gives a localized fixed label.
        string myCoupleId = this.SecondaryHitBox == null ? this.Localize("미혼") : this.SecondaryHitBox.Title == this.playerName ? this.SecondaryHitBox.Body : this.SecondaryHitBox.Title;
        if (this.SecondaryHitBox?.IsOpen ?? false) myCoupleId += this.Localize(" (가족방)");
        
        string myCouple = (this.SecondaryHitBox?.Lines.Count ?? 0) > 0 ? string.Join(", ", this.SecondaryHitBox.Lines) : this.Localize("없음");
        string spouseCouple = this.PrimaryHitBox == null ? this.Localize("없음") : this.PrimaryHitBox.Title + " ♥ " + this.PrimaryHitBox.Body;
        if (this.PrimaryHitBox?.IsOpen ?? false) spouseCouple += this.Localize(" (가족방)");

        this.badgeImages?.Refresh();
        
        var iconKeys = new List<AwardItem>(this.ActiveTimers.Count);
        var iconSend = new Dictionary<string, IconPixels>();
        var signature = new System.Text.StringBuilder();
        foreach (var spec in this.ActiveTimers)
        {
            var icon = this.RegisterIcon(spec.Header, spec.Message, this.sentAwardIcons, iconSend);
            iconKeys.Add(new AwardItem(spec.Header, spec.Message, spec.Note, spec.Status, spec.Cursor, spec.Total, spec.IsActive, spec.IsDirty));
            // Each award adds its message, h or v for IsDirty, its cursor and the resolved icon
            // key. A change in progress or in which icon resolved therefore changes the key.
            signature.Append(spec.Message).Append(spec.IsDirty ? 'h' : 'v').Append(spec.Cursor).Append(':').Append(icon).Append('/');
        }
            
        var status = new MyInfoSnapshot(this.playerName,
            this.hasStats ? lv : "-",
            this.hasStats ? $"{this.expValue:#,##0} / {this.expMax:#,##0}" : "-",
            this.hasStats ? $"{this.hpValue:#,##0} / {this.hpMax:#,##0}" : "-",
            this.GetAddressText(), this.hasStats ? $"{this.balance:#,##0} BN" : "-",
            this.hasStats ? $"{this.diamondBalance:#,##0}" : "-", myCoupleId, myCouple, spouseCouple,
            this.SecondaryHitBox?.IsOpen ?? false, this.PrimaryHitBox?.IsOpen ?? false, iconKeys, iconSend);
            
        key = string.Concat(new[]
        {
            status.GetName(), status.GetGrade(), status.GetExp(), status.GetHp(),
            status.GetHome(), status.GetBankAccount(), status.GetCash(), status.GetSpouse(),
            status.GetKids(), status.GetParents(),
            status.GetRoomCurrent() ? "1" : "0", status.GetRoomOriginal() ? "1" : "0",
            signature.ToString()
        });
            
        return status;
    }

    private InvSnapshot BuildVillaSnapshot()
    {
        return this.BuildItemSnapshot(this.knownIconKeys);
    }

    private List<NoteMessage> BuildTradeList()
    {
        var nodes = new List<NoteMessage>(this.conversations.Messages.Count);
        foreach ( var n in this.conversations.Messages )
            nodes.Add(new NoteMessage(n.Id, n.PeerNo, n.PeerName, n.Created, n.Body, n.IsRead, n.IsMine));
        return nodes;
    }

    internal void SetBridgeFlag( long id, bool select )
    {
        this.Listener?.SetFlag( id, select );
    }

    internal void ForwardActionId( long id )
    {
        this.Listener?.SendAction( id );
    }

    internal void ForwardReleaseId( long id )
    {
        this.Listener?.SendRelease( id );
    }

    internal void ForwardCancelId( long id )
    {
        this.Listener?.SendCancel( id );
    }

    internal void RequestWithText( long id, string name ) => this.OpenPeerThread( id, name, true );

    internal void SubmitTextRequest(long id, string name, string courtship, Action<bool> completed = null)
    {
        // A zero id or empty text fails at once through completed(false) without starting a send.
        if ( id == 0 || courtship.Length == 0 ) { completed?.Invoke(false); return; }
        this.BeginMailSend( token => this.PostTextRequest( token, id, courtship, completed ), ok => completed?.Invoke( ok ) );
    }

    internal void SubmitIdTextRequest(int id, string name, Action<bool> completed = null)
    {
        if ( id == 0 || name.Length == 0 ) { completed?.Invoke(false); return; }
        this.BeginMailSend( token => this.PostIdTextRequest( token, id, name, completed ), ok => completed?.Invoke( ok ) );
    }

    internal void ShowPopup( string name, string email, Action<bool> completed = null )
    {
        // Both name and email must be non-empty, otherwise completed(false) is reported
        // immediately.
        if ( name.Length == 0 || email.Length == 0 ) { completed?.Invoke(false); return; }
        this.BeginMailSend( token => this.PostKeyedRequest( token, name, email, completed ), ok => completed?.Invoke( ok ) );
    }

    /// <summary>
    /// Marks every unread incoming message from peer q as read, notifying the listener for each
    /// one. unreadCount is decremented but never below 0.
    /// </summary>
    internal void ConfirmItemPlacement( long q )
    {
        bool any = false;
        foreach (var n in this.conversations.Messages)
            if (n.PeerNo == q && !n.IsRead && !n.IsMine)
            {
                n.IsRead = true;
                if (this.unreadCount > 0)
                    this.unreadCount--;
                this.Listener?.MarkRead(n.Id);
                any = true;
            }
        // -1 differs from any recorded thread state, so code that compares lastThreadState sees a
        // change after any message was marked.
        if (any)
            this.lastThreadState = -1;
    }

    internal void ForwardCompletion(long q)
    {
        this.DeleteThread(q);
    }

    internal void ForwardRemoval(long id)
    {
        this.Listener?.SendRemoval(id);
    }

    private int ResolveSyncMode()
    {
        // Mode 4 needs the name filter active and the "rcStorage" setting enabled. Otherwise the
        // first of crafting (1), refineActive (2) and isActive (3) decides, and 0 when none is
        // set.
        return !this.isNameFilterActive || !this.IsSettingEnabled("rcStorage")
            ? (!this.crafting ? (!this.refineActive ? (!this.isActive ? 0 : 3) : 2) : 1)
            : 4;
    }

    internal void DispatchByMode(long q)
    {
        // Mode 0 matches no case, so the id is ignored.
        switch (this.ResolveSyncMode())
        {
            case 1:
                this.AddCraftItem(q);
                break;
            case 2:
                this.SelectPart(q, true);
                break;
            case 3:
                this.RequestPetAction(q);
                break;
            case 4:
                this.DepositItem(q, -1);
                break;
        }
    }

    internal void NotifyInventoryChange( long id, int x, int y )
    {
        this.Listener?.NotifyDrop( id, "inventory", x, y );
    }

    internal void SelectItemAt( long id, int x, int y )
    {
        // If the screen point cannot be converted, the hover is cleared and the offset and time
        // keep their old values.
        if ( !this.TryConvertToClientPoint( x, y, out var hx, out var hy ) )
        {
            this.hoverItem = null;
            return;
        }
        // The inventory is searched only when the id changes. An unknown id leaves hoverItem null,
        // but the offset and time below are still updated.
        if ( this.hoverItem == null || this.hoverItem.Id != id )
        {
            this.hoverItem = null;
            foreach ( var i in this.inventory.GetItems() )
            {
                if ( i.Id == id )
                {
                    this.hoverItem = i;
                    break;
                }
            }
        }
        this.ScrollOffset = new Vector2( hx, hy );
        this.hoverTime = this.elapsedSeconds;
    }

    internal void ClearSelectedItem()
    {
        this.hoverItem = null;
    }

    internal void HandleGameClick( long id, int x, int y )
    {
        // The log is written before the conversion result is checked, so failed conversions are
        // logged too.
        bool ok = this.TryConvertToClientPoint( x, y, out var hx, out var hy );
        HudBridge.Log( $"게임 수신 id={id} screen=({x},{y}) client=({hx},{hy}) bounds={this.Window.ClientBounds} worldReady={this.forwardInput} walk={this.walker != null}" );
        if ( !ok ) return;
        this.PlaceItemAt( id, hx, hy );
    }

    internal void PlaceItemAt( long id, int hx, int hy )
    {
        // Placement needs input forwarding and a walker. Without them the request is dropped
        // silently.
        if ( !this.forwardInput || this.walker == null )
            return;
        global::b.Item item = null;
        foreach ( var i in this.inventory.GetItems() )
            if ( i.Id == id )
            {
                item = i;
                break;
            }
        if ( item == null )
        {
            HudBridge.Log( $"아이템 없음 id={id}" );
            return;
        }
        if ( this.IsWornItem( item ) )
        {
            this.ShowNotice( this.Localize( "그 위치에는 놓을 수 없습니다." ), null );
            return;
        }
        var screenPos = new Vector2( hx, hy );
        // A point outside the play area returns without a notice, unlike a worn item or a blocked
        // cell.
        if ( !this.IsPointInPlayArea( screenPos ) )
            return;
        var w = this.scaler.ScreenToWorld( screenPos, this.GameViewport(), this.GetCameraMatrix() );
        // World coordinates are split into 32-unit cells, so (100, 70) gives cell (3, 2). The int
        // cast truncates toward zero, so -10 gives cell 0.
        int tx = (int) ( w.X / 32f );
        int ty = (int) ( w.Y / 32f );
        HudBridge.Log( $"셀 계산 world=({w.X:0},{w.Y:0}) cell=({tx},{ty}) inWorld={this.IsPointInPlayArea( screenPos )} canPlace={this.CanPlaceAt( tx, ty )} occupied={this.IsTileOccupied( tx, ty, null )}" );
        if ( !this.CanPlaceAt( tx, ty ) || this.IsTileOccupied( tx, ty, null ) )
        {
            this.ShowNotice( this.Localize( "그 위치에는 놓을 수 없습니다." ), null );
            return;
        }
        this.TryPlaceItem( item, tx, ty );
    }

    internal void RefreshDisplay()
    {
        this.OpenPurchaseDialog();
    }

    internal void FlushPending()
    {
        this.BeginLoad();
    }

    internal void SetBridgeEnabled( bool en )
    {
        this.Listener?.SetEnabled( en );
    }

    internal void MaxLayer(List<(string, bool)> items)
    {
        this.Listener?.SendToggles(items);
    }

    internal void NotifyMessage( string key )
    {
        this.Listener?.SendMessage( key );
        // The effect plays even when no listener is set to receive the message.
        this.PlayEffectFor( key );
    }
}
