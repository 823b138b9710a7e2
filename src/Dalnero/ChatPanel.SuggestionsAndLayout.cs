/*
 * Builds the clickable suggestion chips shown under the chat, and lays out the whole panel in
 * code. BuildSuggestions puts up to two usable entries from the current script's Suggests first,
 * then adds quick actions that GetQuickActions picks by matching substrings of currentVaultScript
 * or LastWorkflowCode. EnsureSuggestions guards this with suggestionsShown and hands the list to
 * AddSuggestionButtons, which appends one row of styled buttons to MessageStack; each click sends
 * its command to HandleProposal. AddActionButton draws a single chip of the same style that runs
 * any delegate. Both chip methods use MessageStack and ChatScroller, so InitializeComponent must
 * have run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Dalnero
{
    public partial class ChatPanel : UserControl, Autodesk.Revit.UI.IDockablePaneProvider
    {
        // Returns (label, command) tuples.
        List<(string label, string cmd)> BuildSuggestions()
        {
            // Order matters: tile entries come first, then quick actions, and a quick action is
            // skipped if its text already appears as a label.
            var proposals = new List<(string label, string cmd)>();

            // 1. Current view's tile (highest priority)
            if (currentVaultScript != null)
            {
                var ve = FindScript(currentVaultScript);
                if (ve != null && ve.Suggests.Count > 0)
                {
                    // Entries are loaded once, before the loop, not once per suggested id.
                    var entries = LoadVaultEntries();
                    foreach (var s in ve.Suggests)
                    {
                        // The cap is checked before each id, so at most two tile entries are
                        // added; quick actions are not capped. With three usable ids, only the
                        // first two are added.
                        if (proposals.Count >= 2) break;
                        var a = entries.FirstOrDefault(x => x.Id == s);
                        // Ids with no matching entry, or entries with no intent phrases, are
                        // skipped and don't count toward the cap.
                        if (a == null || a.IntentPhrases.Count == 0) continue;
                        // A null or empty status passes. Otherwise only an exact, case-sensitive
                        // "DONE" or "READY" is kept.
                        if (!string.IsNullOrEmpty(a.Status) && a.Status != "DONE" && a.Status != "READY") continue;
                        // The label is the display name, but the command sent on click is the
                        // first intent phrase.
                        proposals.Add((GetDisplayName(a), a.IntentPhrases[0]));
                    }
                }
            }

            // 2. Quick actions for the current view or category
            foreach (var action in GetQuickActions())
            {
                if (!proposals.Any(p => p.label == action))
                    proposals.Add((action, action));
            }
            return proposals;
        }

        // Domain-specific ordering keyed off the current view name/tile id.
        string[] GetQuickActions()
        {
            if (currentVaultScript != null)
            {
                // The match is a case-insensitive substring test, and the first hit wins. A name
                // containing both "b1-01" and "a1-01" gets the b1-01 list.
                var lower = currentVaultScript.ToLowerInvariant();
                if (lower.Contains("b1-01")) return new[] { "Tag Doors", "Tag Walls", "Export Room Schedule" };
                if (lower.Contains("b1-02")) return new[] { "Tag Rooms", "Tag Walls", "Int. Elevations" };
                if (lower.Contains("b1-04")) return new[] { "Tag Rooms", "Tag Doors", "Health Check" };
                if (lower.Contains("b1-06")) return new[] { "Tag Rooms", "Tag Doors", "Int. Elevations" };
                if (lower.Contains("a1-01")) return new[] { "Fix warnings", "Purge unused", "Export Health Check" };
                if (lower.Contains("b3-05")) return new[] { "Tag Rooms", "Tag Doors", "Health Check" };
                if (lower.Contains("b4-04")) return new[] { "Health Check", "Tag Rooms", "Screenshot" };
                // Generic: the view's own Suggests already cover it
                var ve = FindScript(currentVaultScript);
                // If no code matched and the tile has its own Suggests, the result is empty, so
                // BuildSuggestions shows only the tile entries. If the tile has no Suggests, the
                // code falls through to the category checks.
                if (ve != null && ve.Suggests.Count > 0)
                {
                    return System.Array.Empty<string>();
                }
            }

            // Fallback by category
            var vc = LastWorkflowCode ?? "";
            // A null code becomes "", so every check fails and the default on the last line is
            // returned. The checks are case-sensitive and run in order. Code that mentions
            // OST_Rooms, OST_Doors and Tag gets the rooms list.
            if (vc.Contains("OST_Rooms") && vc.Contains("Tag"))
                return new[] { "Tag Doors", "Tag Walls", "Export Room Schedule" };
            if (vc.Contains("OST_Doors") && vc.Contains("Tag"))
                return new[] { "Tag Rooms", "Tag Walls", "Int. Elevations" };
            if (vc.Contains("OST_Walls") && vc.Contains("Tag"))
                return new[] { "Tag Rooms", "Tag Doors", "Health Check" };
            if (vc.Contains("OST_Windows") && vc.Contains("Tag"))
                return new[] { "Tag Rooms", "Tag Doors", "Int. Elevations" };
            // GetWarnings is tested only after all the Tag pairs have failed.
            if (vc.Contains("GetWarnings"))
                return new[] { "Fix warnings", "Purge unused", "Tag Rooms" };
            if (vc.Contains("OST_Furniture"))
                return new[] { "List element types", "Count by category", "Tag furniture" };
            return new[] { "Health Check", "Screenshot", "Tag Rooms" };
        }

        void EnsureSuggestions()
        {
            // The flag is set before building, so the chips are added at most once until a send,
            // a vault result or New chat clears it, even if this is called again.
            if (suggestionsShown) return;
            suggestionsShown = true;
            // If the list is empty, an empty row is still appended and the flag stays set.
            var proposals = BuildSuggestions();
            AddSuggestionButtons(proposals);
        }

        void AddSuggestionButtons(List<(string label, string cmd)> labels)
        {
            // Each call adds one WrapPanel row, so all of its chips wrap together under the latest
            // message.
            var wrap = new System.Windows.Controls.WrapPanel
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new Thickness(4, 2, 0, 6),
            };
            foreach (var p in labels)
            {
                // The click handler captures this iteration's command.
                var cmd = p.cmd; var display = p.label;
                // The button's own border is zeroed. The visible outline comes from the template
                // below.
                var btn = new Button
                {
                    Content = display,
                    FontSize = 10.5,
                    FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                    Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(0x89, 0xb4, 0xfa)),
                    BorderThickness = new Thickness(0),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Margin = new Thickness(0, 0, 5, 0),
                };
                // The template replaces the default chrome with a rounded, dark Border around a
                // centred ContentPresenter. It defines no triggers, so the chip looks the same on
                // hover or press.
                var tpl = new System.Windows.Controls.ControlTemplate(typeof(Button));
                var border = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
                border.SetValue(System.Windows.Controls.Border.BackgroundProperty,
                    new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(0x18, 0x18, 0x25)));
                border.SetValue(System.Windows.Controls.Border.BorderBrushProperty,
                    new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(0x89, 0xb4, 0xfa)));
                border.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new Thickness(1));
                border.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(6));
                border.SetValue(System.Windows.Controls.Border.PaddingProperty, new Thickness(8, 3, 8, 3));
                var content = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
                content.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty,
                    System.Windows.HorizontalAlignment.Center);
                content.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty,
                    System.Windows.VerticalAlignment.Center);
                border.AppendChild(content);
                tpl.VisualTree = border;
                btn.Template = tpl;
                // HandleProposal receives the command, not the label. For tile entries these
                // differ.
                btn.Click += (s, e) => HandleProposal(cmd);
                wrap.Children.Add(btn);
            }
            // The row goes to the end of the message list, and scrolling to the bottom keeps it in
            // view.
            MessageStack.Children.Add(wrap);
            ChatScroller.ScrollToBottom();
        }

        void AddActionButton(string text, Action action)
        {
            var wrap = new System.Windows.Controls.WrapPanel
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new Thickness(4, 2, 0, 6),
            };
            var btn = new Button
            {
                Content = text,
                FontSize = 10.5,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x89, 0xb4, 0xfa)),
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(0, 0, 5, 0),
            };
            var tpl = new System.Windows.Controls.ControlTemplate(typeof(Button));
            var border = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            border.SetValue(System.Windows.Controls.Border.BackgroundProperty,
                new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x18, 0x18, 0x25)));
            border.SetValue(System.Windows.Controls.Border.BorderBrushProperty,
                new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x89, 0xb4, 0xfa)));
            border.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new Thickness(1));
            border.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(6));
            border.SetValue(System.Windows.Controls.Border.PaddingProperty, new Thickness(8, 3, 8, 3));
            var content = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
            content.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty,
                System.Windows.HorizontalAlignment.Center);
            content.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty,
                System.Windows.VerticalAlignment.Center);
            border.AppendChild(content);
            tpl.VisualTree = border;
            btn.Template = tpl;
            // The button is never disabled, so every click runs the delegate again.
            btn.Click += (s, e) => action();
            wrap.Children.Add(btn);
            MessageStack.Children.Add(wrap);
            ChatScroller.ScrollToBottom();
        }

        #region Layout
        /// <summary>
        /// The isInitialized guard makes repeat calls do nothing. The tool loop reads the first
        /// seven ToolButtons entries, so at least seven must exist. In the DockPanel, bottom-docked
        /// items stack upward in the order added: RootGrid sits lowest, then StatusText,
        /// inputButtons and inputGrid above it. ChatScroller is added last with no dock, so it
        /// fills the remaining space.
        /// </summary>
        public void InitializeComponent()
        {
            if (isInitialized) return;
            isInitialized = true;

            // Header
            LogoImage = new System.Windows.Controls.Image();
            HeaderText = new TextBlock { Text = "Dalnero" };
            ModeButton = new Button { Content = "☁ Cloud" };
            ModeButton.Click += OnModeToggled;
            var header = new StackPanel { Orientation = Orientation.Horizontal };
            header.Children.Add(LogoImage);
            header.Children.Add(HeaderText);
            header.Children.Add(ModeButton);

            // Tool buttons
            var tools = ToolsPanel = new System.Windows.Controls.WrapPanel();
            for (int i = 0; i < 7; i++)
            {
                var runButton = new Button { Content = ToolButtons[i].Label, Tag = ToolButtons[i].Command };
                runButton.Click += OnRunClicked;
                tools.Children.Add(runButton);
            }
            var screenshotButton = new Button { Content = "Analyze view" };
            screenshotButton.Click += OnScreenshotClick;
            tools.Children.Add(screenshotButton);
            var captureButton = new Button { Content = "Screenshot" };
            captureButton.Click += RequestScreenshot;
            tools.Children.Add(captureButton);
            var saveWorkflowButton = new Button { Content = "Save Workflow" };
            saveWorkflowButton.Click += OnSaveWorkflowClick;
            tools.Children.Add(saveWorkflowButton);
            var playbookButton = new Button { Content = "Playbook" };
            playbookButton.Click += OnPlaybookClick;
            tools.Children.Add(playbookButton);

            // Messages
            MessageStack = new StackPanel();
            ChatScroller = new ScrollViewer { Content = MessageStack };

            // Input
            PlaceholderText = new TextBlock { IsHitTestVisible = false };
            InputBox = new System.Windows.Controls.TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
            InputBox.PreviewKeyDown += OnInputKeyDown;
            InputBorder = new Border { Child = PlaceholderText, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
            var inputGrid = new Grid();
            inputGrid.Children.Add(InputBox);
            inputGrid.Children.Add(InputBorder);

            AttachButton = new Button { Content = "📎 PDF" };
            AttachButton.Click += OnAttachClicked;
            CancelButton = new Button { Content = "Cancel", Visibility = Visibility.Collapsed };
            CancelButton.Click += OnCancelClicked;
            NewChatButton = new Button { Content = "New chat" };
            NewChatButton.Click += OnClearClicked;
            SendButton = new Button { Content = "Send" };
            SendButton.Click += OnSendClicked;
            var inputButtons = new StackPanel { Orientation = Orientation.Horizontal };
            inputButtons.Children.Add(AttachButton);
            inputButtons.Children.Add(CancelButton);
            inputButtons.Children.Add(NewChatButton);
            inputButtons.Children.Add(SendButton);

            StatusText = new TextBlock();

            // Prompt area
            AvatarImage = new System.Windows.Controls.Image();
            PromptBox = new System.Windows.Controls.TextBox();
            RunButton = new Button { Content = "Activate" };
            RunButton.Click += OnSendClick;
            FooterText = new TextBlock { Text = "Enter your Dalnero license key.", TextWrapping = TextWrapping.Wrap };
            var promptStack = new StackPanel();
            promptStack.Children.Add(AvatarImage);
            promptStack.Children.Add(PromptBox);
            promptStack.Children.Add(RunButton);
            promptStack.Children.Add(FooterText);
            RootGrid = new Grid();
            RootGrid.Children.Add(promptStack);

            var root = new DockPanel();
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);
            DockPanel.SetDock(tools, Dock.Top);
            root.Children.Add(tools);
            DockPanel.SetDock(RootGrid, Dock.Bottom);
            root.Children.Add(RootGrid);
            DockPanel.SetDock(StatusText, Dock.Bottom);
            root.Children.Add(StatusText);
            DockPanel.SetDock(inputButtons, Dock.Bottom);
            root.Children.Add(inputButtons);
            DockPanel.SetDock(inputGrid, Dock.Bottom);
            root.Children.Add(inputGrid);
            root.Children.Add(ChatScroller);

            Content = root;
        }
        #endregion
    }
}
