/*
 * Builds a settings window as one vertical scrolling column of headers, notes, check boxes,
 * percentage sliders and command buttons, each setting tied to a string key. User changes are
 * never applied here directly: toggle and slider handlers and every button queue a delegate
 * through ClassicWindowHost.EnqueueUiAction that later runs against MainGame. LoadSettings pushes
 * a SettingsSnapshot into the controls while isLoading is set, so the change handlers skip sending
 * those same values back. Each resize of the content panel re-runs UpdateLayout, which stretches
 * buttons, capped notes and slider rows to the current content width.
 */
using Apartments.Models;
using App;
using App.Panels;
using App.Scrolling;
using Canvas;
using Controls;
using Launcher;
using System;
using System.Runtime.Versioning;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

namespace Views
{
    [SupportedOSPlatform("windows")]
    internal sealed class SettingsWindow : FormBase
    {
        /// <summary>
        /// The single scrolling column that every row is appended to, so the order of the Add calls
        /// in the constructor is the on-screen order.
        /// </summary>
        private readonly FlowPanel contentPanel;

        /// <summary>
        /// Maps a setting key to its check box so SetToggle can find it; AddToggle overwrites an
        /// entry if a key is reused, while both check boxes stay in the panel.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, CheckBox> toggles = new();

        private readonly System.Collections.Generic.Dictionary<string, Slider> sliders = new();

        /// <summary>
        /// Value labels per slider key, written directly by SetSlider when the slider value does
        /// not change and no change event would refresh them.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, Label> sliderLabels = new();

        /// <summary>
        /// Shown only while the snapshot says the account is not linked; LoadSettings toggles it
        /// opposite to accountButton.
        /// </summary>
        private readonly ImageButton linkAccountButton;

        private readonly ImageButton accountButton;

        private readonly Label versionLabel;

        /// <summary>
        /// Holds the policy link buttons; it is empty until LoadSettings builds buttons from the
        /// snapshot's Policy list.
        /// </summary>
        private readonly FlowPanel linksPanel;

        /// <summary>
        /// Each slider row's panel, slider and value label, kept so UpdateLayout can resize the
        /// nested controls that the loop over contentPanel's direct children does not reach.
        /// </summary>
        private readonly System.Collections.Generic.List<(BorderedPanel, Slider, Label)> sliderRows = new();

        /// <summary>
        /// True only inside LoadSettings; the toggle and slider handlers check it so programmatic
        /// updates are not queued back to the game.
        /// </summary>
        private bool isLoading;

        /// <summary>The HUD settings list (Game1.Inventory / MainGame.SettingsPanel) as one scrolling column; values come from LoadSettings.</summary>
        public SettingsWindow()
        {
            Text = "설정";
            contentPanel = new FlowPanel();
            contentPanel.SetMargin(Density.Regular);
            ((ScrollViewport)contentPanel).SetCanSelect(true);
            contentPanel.SetCanSelect(false); // one scrolling column: the flow does not wrap
            ((Control2)contentPanel).SetMargin(new Size(Scale(320), Scale(520)));
            ((Control2)contentPanel).SetPadding(new Thickness(Scale(10), Scale(4), Scale(10), Scale(10)));
            ((Control2)contentPanel).SetMargin(LayoutFlags.Left | LayoutFlags.Right | LayoutFlags.Top | LayoutFlags.Bottom);
            ((Control2)contentPanel).SetMargin(Color.FromArgb(37, 37, 37));
            ((Control2)contentPanel).AddSizeChanged(OnContentResize);
            AddHeader("기본");
            AddToggle("music", "배경음악");
            AddToggle("sfx", "효과음");
            AddToggle("notify", "알림");
            AddToggle("pushAd", "광고·이벤트 알림");
            AddToggle("pushNight", "야간 알림 (21시~익일 8시)");
            AddButton("차단", () => SendCommand("block"));
            AddButton("연구소", () => SendCommand("labs"));
            AddHeader("고급설정");
            AddToggle("displayAuto", "화면 배율: 윈도우 배율 따르기");
            // Slider ranges are in percent; the handler divides by 100, so this slider spans
            // ratios 0.75 to 2.5.
            AddSlider("displayScale", "화면 배율", 75, 250);
            AddSlider("uiScale", "UI 크기", 80, 130);
            AddSlider("bgmVol", "배경음 볼륨", 0, 100);
            AddSlider("sfxVol", "효과음 볼륨", 0, 100);
            AddSlider("chatOpacity", "채팅로그 투명도", 35, 100);
            AddToggle("broadcastMusic", "방송국 음악 듣기");
            AddToggle("otherMagicSfx", "다른 사람 마법요리 소리 듣기");
            AddToggle("micOff", "마이크 송출 끄기");
            AddToggle("voiceHidden", "보이스톡 버튼 숨기기");
            AddToggle("photoHidden", "사진 버튼 가리기");
            AddToggle("mirror", "조작 버튼 왼쪽 배치");
            AddToggle("classicUi", "클래식 UI (조이톡2 배치)");
            AddToggle("hideTitleBar", "제목 막대 숨기기");
            AddToggle("photoFrame", "사진 액자 모드");
            AddToggle("autoTranslate", "채팅 자동 번역");
            AddToggle("screenFx", "화면 효과 (틴트·블룸·조명)");
            AddToggle("rememberPanelPos", "창 위치 기억");
            AddButton("창 위치 초기화", () => SendCommand("resetPanelPos"));
            AddHeader("게임물 이용등급");
            AddButton("이용등급 표시", () => SendCommand("grade"));
            AddHeader("고객센터");
            AddNote("예시상사 · 대표 홍길동", true);
            AddNote("사업자등록번호 000-00-00000", true);
            AddNote("전화 02-000-0000 (평일 10:00~18:00)", true);
            AddButton("고객센터 전화하기", () => SendCommand("tel"));
            AddHeader("약관 및 정책");
            // Added as one child of the column, so the policy buttons appear under this header
            // however many LoadSettings later creates.
            linksPanel = new FlowPanel();
            linksPanel.SetMargin(Density.Regular);
            linksPanel.SetAutoSize(true);
            ((Control2)contentPanel).Controls.Add(linksPanel);
            AddHeader("계정");
            // AddButton returns the button so LoadSettings can show or hide it by account state.
            linkAccountButton = AddButton("조이톡 계정 등록", () => SendCommand("account"));
            AddButton("로그아웃", () => SendCommand("logout"));
            accountButton = AddButton("회원 탈퇴", () => SendCommand("withdraw"));
            versionLabel = new Label();
            ((Control2)versionLabel).SetPadding(Color.FromArgb(150, 150, 150));
            versionLabel.SetAutoSize(true);
            ((Control2)contentPanel).Controls.Add(versionLabel);
            SetClientSize(Scale(320), Scale(520));
            ((Control2)this).Controls.Add(contentPanel);
        }

        /// <summary>
        /// Subtracts the panel's horizontal margin and a small scaled gap from its client width,
        /// with a scaled floor. For example, if Scale returns its argument, a 320-wide client with
        /// a 20 margin gives 296, while a 100-wide client falls to the 120 floor.
        /// </summary>
        private int ContentWidth()
        {
            return Math.Max(Scale(120), contentPanel.GetClientSize().Width - contentPanel.GetMargin().Horizontal - Scale(4));
        }

        /// <summary>
        /// Layout is suspended while widths change and resumed in finally, so the panel lays out
        /// once and is never left suspended if a setter throws.
        /// </summary>
        private void UpdateLayout()
        {
            int num = ContentWidth();
            contentPanel.SuspendLayout();
            try {
                foreach (Control2 item in ((Control2)contentPanel).Controls) {
                    if (item is ImageButton imageButton) {
                        ((Control2)imageButton).SetWidth(num);
                        continue;
                    }

                    if (item is Label label) {
                        // Only labels that were given a maximum width, as AddNote does, are
                        // re-capped; headers never call SetMaximumSize and keep their natural
                        // width.
                        if (label.GetMaximumSize().Width > 0) {
                            ((Control2)label).SetMaximumSize(new Size(num, 0));
                        }
                    }
                }

                // The value label is right-aligned by placing it at the row width minus its own
                // width, e.g. 296 − 40 = 256.
                foreach (var item2 in sliderRows) {
                    var (panel, slider, label2) = item2;
                    ((Control2)panel).SetWidth(num);
                    ((Control2)slider).SetWidth(num);
                    ((Control2)label2).SetPadding(new Point(num - label2.GetWidth(), 0));
                }

                // Link buttons are children of linksPanel, not of contentPanel, so the first loop
                // never reaches them.
                foreach (Control2 item3 in ((Control2)linksPanel).Controls) {
                    if (item3 is ImageButton imageButton2) {
                        ((Control2)imageButton2).SetWidth(num);
                    }
                }
            }
            finally {
                contentPanel.ResumeLayout();
            }
        }

        private void AddHeader(string text)
        {
            Label label = new Label {
                Text = text
            };
            ((Control2)label).SetPadding(Color.FromArgb(222, 238, 246));
            ((Control2)label).Font = new FontSpec("맑은 고딕", 10f, GraphicsUnit.Bold, FontStyle.Point, 129);
            label.SetAutoSize(true);
            ((Control2)label).SetPadding(new Thickness(Scale(2), Scale(14), 0, Scale(4)));
            ((Control2)contentPanel).Controls.Add(label);
        }

        /// <summary>
        /// Caps the note at the current content width; UpdateLayout re-caps it on resize because it
        /// keeps a positive maximum width.
        /// </summary>
        private void AddNote(string text, bool small = false)
        {
            Label label = new Label {
                Text = text
            };
            ((Control2)label).SetPadding(Color.FromArgb(185, 198, 214));
            ((Control2)label).Font = new FontSpec("맑은 고딕", small ? 8f : 9f, GraphicsUnit.Regular, FontStyle.Point, 0);
            label.SetAutoSize(true);
            ((Control2)label).SetMaximumSize(new Size(ContentWidth(), 0));
            ((Control2)label).SetPadding(new Thickness(Scale(2), Scale(1), 0, Scale(1)));
            ((Control2)contentPanel).Controls.Add(label);
        }

        /// <summary>
        /// Adds a check box and registers it under key; its value is set later by LoadSettings
        /// through SetToggle.
        /// </summary>
        private void AddToggle(string key, string text)
        {
            CheckBox checkBox = new CheckBox {
                Text = text
            };
            ((Control2)checkBox).SetPadding(Color.White);
            checkBox.SetAutoSize(true);
            ((Control2)checkBox).Font = new FontSpec("맑은 고딕", 9.5f, GraphicsUnit.Regular, FontStyle.Point, 129);
            ((Control2)checkBox).SetPadding(new Thickness(Scale(2), Scale(6), 0, Scale(6)));
            ((Control2)checkBox).SetMargin(Cursors.PointingHand());
            ((Control2)checkBox).SetMargin((object)key);
            // The checked state is read here and captured, so the queued delegate applies the
            // state at the moment of the change, not whatever it is when the game runs the action.
            checkBox.CheckedChanged += new EventHandler((object s, EventArgs e) => {
                if (!isLoading) {
                    bool value = checkBox.Checked();
                    ClassicWindowHost.EnqueueUiAction(delegate (MainGame game) {
                        game.ApplyToggleSetting(key, value);
                    });
                }
            });
            toggles[key] = checkBox;
            ((Control2)contentPanel).Controls.Add(checkBox);
        }

        /// <summary>
        /// Builds a row of title, value label and slider inside a bordered panel, and registers all
        /// three so SetSlider and UpdateLayout can reach them.
        /// </summary>
        private void AddSlider(string key, string text, int minimum, int maximum)
        {
            BorderedPanel panel = new BorderedPanel();
            ((Control2)panel).SetMargin(new Size(ContentWidth(), Scale(52)));
            ((Control2)panel).SetPadding(new Thickness(Scale(2), Scale(2), 0, Scale(2)));
            ((Control2)panel).SetMargin(Color.FromArgb(37, 37, 37));
            Label titleLabel = new Label {
                Text = text
            };
            ((Control2)titleLabel).SetPadding(Color.White);
            ((Control2)titleLabel).Font = new FontSpec("맑은 고딕", 9.5f, GraphicsUnit.Regular, FontStyle.Point, 129);
            titleLabel.SetAutoSize(true);
            ((Control2)titleLabel).SetPadding(new Point(0, 0));
            Label valueLabel = new Label {
                Text = ""
            };
            ((Control2)valueLabel).SetPadding(Color.FromArgb(150, 200, 230));
            ((Control2)valueLabel).Font = new FontSpec("맑은 고딕", 9f, GraphicsUnit.Regular, FontStyle.Point, 0);
            valueLabel.SetAutoSize(true);
            ((Control2)valueLabel).SetMargin(LayoutFlags.Left | LayoutFlags.Bottom);
            Slider slider = new Slider();
            slider.SetMargin(minimum);
            slider.SetPadding(maximum);
            slider.SetMargin(Orientation.Unset);
            ((Control2)slider).SetPadding(new Point(0, Scale(20)));
            ((Control2)slider).SetMargin(new Size(ContentWidth(), Scale(30)));
            slider.SetAutoSize(false);
            ((Control2)slider).SetMargin((object)key);
            // This handler runs on every value change, including ones made by LoadSettings; the
            // percentage label is refreshed either way, but the game is told only outside loading.
            slider.SetMargin(new EventHandler((object s, EventArgs e) => {
                ((Control2)valueLabel).Text = $"{slider.GetDefaultRoot()}%";
                ((Control2)valueLabel).SetPadding(new Point(ContentWidth() - valueLabel.GetWidth(), 0));
                if (!isLoading) {
                    // Converts the percent back to a ratio, e.g. 125 becomes 1.25, the inverse of
                    // SetSlider's multiply by 100.
                    float value = slider.GetDefaultRoot() / 100f;
                    ClassicWindowHost.EnqueueUiAction(delegate (MainGame game) {
                        game.ApplySliderSetting(key, value);
                    });
                }
            }));
            ((Control2)panel).Controls.Add(titleLabel);
            ((Control2)panel).Controls.Add(valueLabel);
            ((Control2)panel).Controls.Add(slider);
            sliders[key] = slider;
            sliderLabels[key] = valueLabel;
            sliderRows.Add((panel, slider, valueLabel));
            ((Control2)contentPanel).Controls.Add(panel);
        }

        /// <summary>
        /// Creates a full-width flat button that runs onClick, and returns it so callers can keep a
        /// reference.
        /// </summary>
        private ImageButton AddButton(string text, Action onClick)
        {
            ImageButton button = new ImageButton {
                Text = text
            };
            ((Control2)button).SetMargin(new Size(ContentWidth(), Scale(34)));
            ((IFlatButton)button).SetFlatStyle(Phase.Init);
            ((Control2)button).SetPadding(Color.White);
            ((Control2)button).SetMargin(Color.FromArgb(70, 70, 70));
            button.SetUseVisualStyleBackColor(false);
            ((Control2)button).SetMargin(Cursors.PointingHand());
            ((Control2)button).SetCanSelect(false);
            ((Control2)button).SetPadding(new Thickness(Scale(2), Scale(4), 0, Scale(4)));
            ((Control2)button).Font = new FontSpec("맑은 고딕", 9.5f, GraphicsUnit.Regular, FontStyle.Point, 129);
            ((IFlatButton)button).FlatAppearance().SetBorderSize(0);
            ((Control2)button).SetMargin(new EventHandler((object s, EventArgs e) => onClick()));
            ((Control2)contentPanel).Controls.Add(button);
            return button;
        }

        /// <summary>
        /// Static because it only queues work for MainGame; the argument defaults to empty, and
        /// link buttons pass their URL here.
        /// </summary>
        private static void SendCommand(string command, string argument = "")
        {
            ClassicWindowHost.EnqueueUiAction(delegate (MainGame game) {
                game.RunCommand(command, argument);
            });
        }

        /// <summary>
        /// Setting isLoading inside try/finally clears it on every exit, including the early return
        /// when the links are unchanged and any exception.
        /// </summary>
        public void LoadSettings(SettingsSnapshot settings)
        {
            isLoading = true;
            try {
                this.SetToggle("music", settings.Music);
                this.SetToggle("sfx", settings.Sfx);
                this.SetToggle("notify", settings.Notify);
                this.SetToggle("pushAd", settings.PushAd);
                this.SetToggle("pushNight", settings.PushNight);
                // A DisplayScale of zero or less means follow the Windows scaling, so the toggle
                // is checked, the slider keeps its previous value and is disabled below.
                this.SetToggle("displayAuto", settings.DisplayScale <= 0f);
                if (settings.DisplayScale > 0f) {
                    this.SetSlider("displayScale", settings.DisplayScale);
                }

                if (sliders.TryGetValue("displayScale", out var value)) {
                    value.SetEnabled(settings.DisplayScale > 0f);
                }

                this.SetSlider("uiScale", settings.UiScale);
                this.SetSlider("bgmVol", settings.BgmVol);
                this.SetSlider("sfxVol", settings.SfxVol);
                this.SetSlider("chatOpacity", settings.ChatOpacity);
                this.SetToggle("broadcastMusic", settings.BroadcastMusic);
                this.SetToggle("micOff", settings.MicOff);
                this.SetToggle("voiceHidden", settings.VoiceHidden);
                this.SetToggle("photoHidden", settings.PhotoHidden);
                this.SetToggle("mirror", settings.Mirror);
                this.SetToggle("classicUi", settings.ClassicUi);
                this.SetToggle("photoFrame", settings.PhotoFrame);
                this.SetToggle("autoTranslate", settings.AutoTranslate);
                this.SetToggle("screenFx", settings.ScreenFx);
                this.SetToggle("rememberPanelPos", settings.RememberPanelPos);
                this.SetToggle("hideTitleBar", settings.HideTitleBar);
                this.SetToggle("otherMagicSfx", settings.OtherMagicSfx);
                // Exactly one of the two account buttons is visible for any snapshot.
                linkAccountButton.SetVisible(!settings.AccountLinked);
                accountButton.SetVisible(settings.AccountLinked);
                ((Control2)versionLabel).Text = "v" + settings.Version;
                // The link buttons are kept when their count and titles match the snapshot in
                // order; otherwise they are rebuilt.
                bool flag = ((Control2)linksPanel).Controls.Count == settings.Policy.Count;
                if (flag) {
                    for (int i = 0; i < settings.Policy.Count; i++) {
                        if (((Control2)linksPanel).Controls.ItemAt(i).Text != settings.Policy[i].Item1) {
                            flag = false;
                            break;
                        }
                    }
                }

                if (flag) {
                    return;
                }

                // The old link buttons are disposed before the new ones are added, so the panel
                // never holds both sets.
                DisposeExtensions.DisposeAll(((Control2)linksPanel).Controls);
                foreach (var item in settings.Policy) {
                    // Each iteration captures its own url, so every button sends the link that
                    // belongs to it.
                    string key = item.Item1;
                    string url = item.Item2;
                    ImageButton linkButton = new ImageButton {
                        Text = key
                    };
                    ((Control2)linkButton).SetMargin(new Size(ContentWidth(), Scale(34)));
                    ((IFlatButton)linkButton).SetFlatStyle(Phase.Init);
                    ((Control2)linkButton).SetPadding(Color.White);
                    ((Control2)linkButton).SetMargin(Color.FromArgb(70, 70, 70));
                    linkButton.SetUseVisualStyleBackColor(false);
                    ((Control2)linkButton).SetMargin(Cursors.PointingHand());
                    ((Control2)linkButton).SetCanSelect(false);
                    ((Control2)linkButton).SetPadding(new Thickness(Scale(2), Scale(4), 0, Scale(4)));
                    ((Control2)linkButton).Font = new FontSpec("맑은 고딕", 9.5f, GraphicsUnit.Regular, FontStyle.Point, 129);
                    ((IFlatButton)linkButton).FlatAppearance().SetBorderSize(0);
                    ((Control2)linkButton).SetMargin(new EventHandler((object s, EventArgs _) => SendCommand("link", url)));
                    ((Control2)linksPanel).Controls.Add(linkButton);
                }
            }
            finally {
                isLoading = false;
            }
        }

        private void OnContentResize(object sender, EventArgs e)
        {
            UpdateLayout();
        }

        /// <summary>
        /// Skips unknown keys, and sets the check box only when its state differs, so unchanged
        /// settings raise no CheckedChanged.
        /// </summary>
        private void SetToggle(string key, bool isChecked)
        {
            if (toggles.TryGetValue(key, out var value) && value.Checked() != isChecked) {
                value.SetChecked(isChecked);
            }
        }

        /// <summary>
        /// Converts a ratio to a clamped percent: 1.234 gives 123, and a UiScale of 1.5 gives 150,
        /// clamped to the slider's 130 maximum. MathF.Round rounds halves to even, so 0.125 gives
        /// 12.
        /// </summary>
        private void SetSlider(string key, float ratio)
        {
            if (!sliders.TryGetValue(key, out var value)) {
                return;
            }

            int number = Math.Clamp((int)MathF.Round(ratio * 100f), value.Minimum(), value.Maximum());
            // When the value is already equal, no change event fires, so the label text is written
            // here; otherwise a freshly built slider's label would stay empty.
            if (value.GetDefaultRoot() != number) {
                value.SetValue(number);
            }
            else {
                ((Control2)sliderLabels[key]).Text = $"{number}%";
            }
        }
    }
}
