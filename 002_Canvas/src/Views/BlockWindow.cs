/*
 * Builds a window with one check box per block option, a banned-words button and a close button,
 * stacks them top to bottom, and passes user choices to the game only through
 * ClassicWindowHost.EnqueueUiAction. Ticking a box queues MainGame.SetBlockOption with that box's
 * key and its checked state at the time of the click. The two buttons queue
 * OpenBannedWordsFromBlock and DismissBlockPanel. ApplySnapshot works in the other direction,
 * copying a BlockSnapshot's row states into the boxes. During that copy the isRefreshing flag
 * stops the changes from being queued back to the game.
 */
using App;
using Canvas;
using Controls;
using App.Scrolling;
using global::System;
using global::System.Collections.Generic;
using global::System.Drawing;
using global::System.Runtime.Versioning;
using App.Panels;

#nullable enable

namespace Views
{

    [global::System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal sealed class BlockWindow : global::App.Panels.FormBase
    {
        /// <summary>
        /// Keyed by option key for ApplySnapshot. If BlockOptionNames repeated a key, only the last
        /// box with that key would be reachable here, while the list would still hold and lay out
        /// both boxes.
        /// </summary>
        readonly global::System.Collections.Generic.Dictionary<string, global::App.Panels.CheckBox> checkBoxesByKey;

        /// <summary>
        /// Keeps creation order; LayoutControls relies on this order to stack the boxes.
        /// </summary>
        readonly global::System.Collections.Generic.List<global::App.Panels.CheckBox> checkBoxes;

        readonly global::App.Scrolling.Label hideWordsLabel;

        readonly global::App.Panels.ImageButton hideWordsButton;

        readonly global::App.Panels.ImageButton closeButton;

        /// <summary>
        /// Read through the owner reference by every ItemClickState.HandleClick.
        /// </summary>
        bool isRefreshing;

        const int WindowWidth = 300;
        const int RowHeight = 30;
        static readonly global::System.Drawing.Color BackgroundColor =
            global::System.Drawing.Color.FromArgb(37, 37, 37);

        /// <summary>One check box per block option (MainGame.BlockOptionNames), then banned words and close.</summary>
        public BlockWindow()
        {
            this.Text = "차단";
            this.checkBoxesByKey = new global::System.Collections.Generic.Dictionary<string, global::App.Panels.CheckBox>();
            this.checkBoxes = new global::System.Collections.Generic.List<global::App.Panels.CheckBox>();
            this.hideWordsLabel = new global::App.Scrolling.Label { Text = "켜두면 그 요청을 받지 않아요" };
            this.hideWordsLabel.SetPadding(this.ScalePoint(12, 10));
            this.hideWordsLabel.SetMargin(this.ScaleSize(276, 20));
            this.hideWordsLabel.SetPadding(global::System.Drawing.Color.White);
            this.Controls.Add(this.hideWordsLabel);
            // Boxes are created in the order of MainGame.BlockOptionNames, which fixes both their
            // on-screen order and their order in the checkBoxes list.
            foreach (var (key, caption) in global::Canvas.MainGame.BlockOptionNames)
            {
                var box = new global::App.Panels.CheckBox { Text = caption };
                box.SetMargin(this.ScaleSize(268, 26));
                box.SetPadding(global::System.Drawing.Color.White);
                // Each box gets its own ItemClickState holding the box, its key and this window,
                // so the handler knows which option changed without inspecting the sender.
                box.CheckedChanged += new ItemClickState { item = box, key = key, owner = this }.HandleClick;
                this.checkBoxesByKey[key] = box;
                this.checkBoxes.Add(box);
                this.Controls.Add(box);
            }
            // Both buttons are given methods of the shared ActionHandlers instance, so a click
            // only queues work and never changes the game directly.
            this.hideWordsButton = this.CreateButton("", global::System.Drawing.Color.FromArgb(70, 70, 70), ActionHandlers.instance.ScheduleConfirm);
            this.closeButton = this.CreateButton("닫기", global::System.Drawing.Color.FromArgb(70, 70, 70), ActionHandlers.instance.ScheduleDiscard);
            this.Controls.Add(this.hideWordsButton);
            this.Controls.Add(this.closeButton);
            this.SetMargin(BackgroundColor);
            // Layout runs last, after every box and button exists, because it places all of them
            // in one pass and sizes the window from the running total.
            this.LayoutControls();
        }

        /// <summary>
        /// Wraps the parameterless onClick in a CallbackHolder whose RaiseCallback fits the
        /// (object, EventArgs) EventHandler shape, then styles the button and attaches that
        /// handler.
        /// </summary>
        global::App.Panels.ImageButton CreateButton(string text, global::System.Drawing.Color accent, System.Action onClick)
        {
            var holder = new CallbackHolder();
            holder.callback = onClick;
            var button = new global::App.Panels.ImageButton();

            button.Text = text;
            button.SetMargin(this.ScaleSize(276, 32));
            button.SetFlatStyle(global::Launcher.Phase.Init);
            button.SetPadding(global::System.Drawing.Color.White);
            button.SetMargin(accent);
            button.SetUseVisualStyleBackColor(false);
            button.SetMargin(global::Launcher.Cursors.PointingHand());
            button.SetCanSelect(false);
            button.Font = new global::App.FontSpec(
                    "맑은 고딕",
                    9f,
                    global::App.GraphicsUnit.Point,
                    global::App.FontStyle.Regular,
                    129
                );
            button.FlatAppearance().SetBorderSize(0);
            button.SetMargin(new global::System.EventHandler(holder.RaiseCallback));

            return button;
        }

        /// <summary>
        /// Stacks the boxes from a scaled 36 in steps of 30, adds a gap of 10, places the
        /// banned-words button, places the close button 40 further down, and ends 44 below that.
        /// With three options and a Scale that returns its input, the boxes sit at 36, 66 and 96,
        /// the buttons at 136 and 176, and the client area becomes 300 by 220.
        /// </summary>
        void LayoutControls()
        {
            int y = this.Scale(36);
            foreach (var checkBox in this.checkBoxes)
            {
                checkBox.SetPadding(
                    new global::System.Drawing.Point(
                        this.Scale(16),
                        y));
                y += this.Scale(30);
            }
            y += this.Scale(10);
            this.hideWordsButton.SetPadding(new global::System.Drawing.Point(
                            this.Scale(12),
                            y));
            y += this.Scale(40);
            this.closeButton.SetPadding(new global::System.Drawing.Point(
                            this.Scale(12),
                            y));
            y += this.Scale(44);
            this.SetClientSize(
                        this.Scale(300),
                        y);
        }

        /// <summary>
        /// Rows whose name has no matching box are skipped, and boxes with no row in the snapshot
        /// keep their current state. The snapshot's count is not read here.
        /// </summary>
        public void ApplySnapshot(global::Apartments.Models.BlockSnapshot snapshot)
        {
            // Set while the boxes are updated from the game, so their clicks are not sent back.
            this.isRefreshing = true;
            foreach (global::Apartments.Models.BlockOptRow row in snapshot.GetRows())
            {
                if (this.checkBoxesByKey.TryGetValue(row.GetName(), out global::App.Panels.CheckBox box))
                {
                    box.SetChecked(row.GetOn());
                }
            }
            // Cleared after the loop, so the flag only silences CheckedChanged handlers that run
            // during the SetChecked calls inside it.
            this.isRefreshing = false;
        }
        sealed class ActionHandlers
        {
            public static System.Action<global::Canvas.MainGame>? cachedConfirm;

            public static System.Action? cachedClose;

            public static System.Action<global::Canvas.MainGame>? cachedDiscard;

            public static System.Action? cachedCancel;

            public static readonly ActionHandlers instance = new ActionHandlers();

            public ActionHandlers() {}

            /// <summary>
            /// Builds the delegate once and caches it in a static field, so every later click
            /// queues the same instance.
            /// </summary>
            internal void ScheduleConfirm()
            {
                global::Controls.ClassicWindowHost.EnqueueUiAction(cachedConfirm ?? (cachedConfirm = new System.Action<global::Canvas.MainGame>(instance.ApplyConfirm)));
            }

            /// <summary>
            /// Runs for the hideWordsButton's click, once the queue invokes it with the game.
            /// </summary>
            internal void ApplyConfirm(global::Canvas.MainGame game)
            {
                game.OpenBannedWordsFromBlock();
            }

            internal void ScheduleDiscard()
            {
                global::Controls.ClassicWindowHost.EnqueueUiAction(cachedDiscard ?? (cachedDiscard = new System.Action<global::Canvas.MainGame>(instance.ApplyDiscard)));
            }

            /// <summary>
            /// Runs for the close button's click. This window does not hide itself here; it only
            /// queues DismissBlockPanel.
            /// </summary>
            internal void ApplyDiscard(global::Canvas.MainGame game)
            {
                game.DismissBlockPanel();
            }
        }

        sealed class CallbackHolder
        {
            /// <summary>
            /// Assigned in CreateButton right after the holder is created. RaiseCallback ignores
            /// the sender and event args and just invokes it.
            /// </summary>
            public System.Action callback;

            public CallbackHolder() {}

            public void RaiseCallback(
            object s,
            global::System.EventArgs e)
            {
                this.callback.Invoke();
            }
        }

        sealed class ItemClickState
        {
            public global::App.Panels.CheckBox item;

            public string key;

            public BlockWindow owner;

            public ItemClickState() {}

            /// <summary>
            /// Ignores changes made while ApplySnapshot is running. Otherwise it reads Checked now
            /// and stores the value in a new closure, so the queued call sends the state at the
            /// time of the click even if the box changes again before the queue runs.
            /// </summary>
            public void HandleClick(
            object s,
            global::System.EventArgs e)
            {
                if (!this.owner.isRefreshing)
                {
                    var closure = new ItemClickClosure();
                    closure.context = this;
                    closure.isSelected = this.item.Checked();
                    global::Controls.ClassicWindowHost.EnqueueUiAction(
                                        new System.Action<
                                            global::Canvas.MainGame>(closure.ApplyState));
                }
            }
        }

        sealed class ItemClickClosure
        {
            public bool isSelected;

            public ItemClickState context;

            public ItemClickClosure() {}

            public void ApplyState(
            global::Canvas.MainGame game)
            {
                // Reads the key through context, so each closure reports the option its own box
                // was created for, paired with the captured checked state.
                game.SetBlockOption(
                                    this.context.key,
                                    this.isSelected);
            }
        }
    }
}
