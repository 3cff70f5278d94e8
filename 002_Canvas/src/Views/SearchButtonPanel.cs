/*
 * Shows one request's title and text with accept and decline buttons. ApplySnapshot stores the
 * request's id and fills both labels. Each button queues ResolveOffer on the game with that id,
 * passing true for accept and false for decline; nothing is queued while the id is 0.
 */
using App;
using App.Panels;
using App.Scrolling;
using Canvas;
using Controls;
using Launcher;

namespace Views {
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal sealed class SearchButtonPanel : PanelBase {
        /// <summary>
        /// Id of the request on screen; it stays 0 until ApplySnapshot sets it, and 0 blocks any
        /// answer.
        /// </summary>
        private long _selectedId;
        private readonly TextLabel _titleLabel;
        private readonly TextLabel _statusLabel;
        private readonly ImageButton _publishButton;
        private readonly ImageButton _cancelButton;
        /// <summary>
        /// Unlike the resale panel's buttons, these take a scaled position and a fixed height of
        /// 32.
        /// </summary>
        private ImageButton CreateButton(string text, int x, int y, int width, System.Drawing.Color backColor, System.Action onClick) {
            SearchButtonPanel.ButtonClickHandler handler = new SearchButtonPanel.ButtonClickHandler();
            handler.callback = onClick;
            ImageButton button = new ImageButton();
            ((Control2)button).Text = text;
            ((Control2)button).SetPadding(this.ScalePoint(x, y));
            ((Control2)button).SetMargin(this.ScaleSize(width, 32));
            ((ScrollElement)button).SetPhase(Phase.Init);
            ((Control2)button).SetPadding(System.Drawing.Color.White);
            ((Control2)button).SetMargin(backColor);
            button.SetUseSystemStyle(false);
            ((Control2)button).SetMargin(Cursors.PointingHand());
            ((Control2)button).SetCanSelect(false);
            ((Control2)button).Font = new FontSpec("맑은 고딕", 9f, GraphicsUnit.Point, FontStyle.Regular, (byte)129);
            ((ScrollElement)button).Accent().SetBorderSize(0);
            ((Control2)button).SetMargin(new System.EventHandler(handler.OnClick));
            return button;
        }
        /// <summary>A request (title, text) answered with accept or decline.</summary>
        public SearchButtonPanel() {
            // Layout before scaling: the title sits at y 12 and is 22 high, the text at y 38 and
            // 54 high, and the buttons at y 100 and 32 high, leaving 12 below them within the 144
            // height. The buttons span 12 to 146 and 154 to 288 inside the 300 width, with an 8
            // gap between them and 12 at each edge.
            Text = "요청";
            _titleLabel = new TextLabel();
            ((Control2)_titleLabel).SetPadding(this.ScalePoint(12, 12));
            ((Control2)_titleLabel).SetMargin(this.ScaleSize(276, 22));
            ((Control2)_titleLabel).SetPadding(System.Drawing.Color.White);
            _statusLabel = new TextLabel();
            ((Control2)_statusLabel).SetPadding(this.ScalePoint(12, 38));
            ((Control2)_statusLabel).SetMargin(this.ScaleSize(276, 54));
            ((Control2)_statusLabel).SetPadding(System.Drawing.Color.FromArgb(185, 198, 214));
            _publishButton = this.CreateButton("수락", 12, 100, 134, System.Drawing.Color.FromArgb(76, 175, 80), this.Publish);
            _cancelButton = this.CreateButton("거절", 154, 100, 134, System.Drawing.Color.FromArgb(70, 70, 70), this.Cancel);
            foreach (Control2 c in new Control2[] { _titleLabel, _statusLabel, _publishButton, _cancelButton })
                ((Control2)this).Controls.Add(c);
            ((Control2)this).SetMargin(System.Drawing.Color.FromArgb(37, 37, 37));
            this.SetClientSize(this.ScaleValue(300), this.ScaleValue(144));
        }
        /// <summary>
        /// A new snapshot replaces the id, so any click after it answers the new request.
        /// </summary>
        public void ApplySnapshot(RequestSnapshot snapshot) {
            _selectedId = snapshot.GetId();
            _titleLabel.Text = snapshot.GetTitle();
            _statusLabel.Text = snapshot.GetBody();
        }
        private void SetPublished(bool published) {
            // The id and the answer are copied into a PublishState at click time, so a later
            // ApplySnapshot cannot change which request the queued action answers.
            SearchButtonPanel.PublishState state = new SearchButtonPanel.PublishState();
            state.flag = published;
            state.id = _selectedId;
            // An id of 0, whether left from before any ApplySnapshot or carried by a snapshot,
            // queues nothing.
            if (state.id == 0L) {
                return;
            }
            ClassicWindowHost.EnqueueUiAction(new System.Action<MainGame>(state.Apply));
        }
        private void Unpublish() {
            this.SetPublished(false);
        }
        private void Publish() {
            this.SetPublished(true);
        }
        private void Cancel() {
            // Decline sends false to ResolveOffer, exactly as Unpublish does.
            this.SetPublished(false);
        }

        private sealed class ButtonClickHandler {
            public System.Action callback;
            public ButtonClickHandler() { }
            internal void OnClick(object sender, System.EventArgs e) {
                // The sender and event arguments are ignored; the click just runs the stored
                // action.
                callback();
            }
        }

        private sealed class PublishState {
            public long id;
            public bool flag;
            public PublishState() { }
            internal void Apply(MainGame host) {
                // Runs when the host processes its queue, using the id and flag captured when the
                // button was clicked.
                host.ResolveOffer(id, flag);
            }
        }
    }
}
