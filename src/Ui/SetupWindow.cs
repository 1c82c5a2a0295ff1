/*
 * Builds one fixed-size setup window whose middle area is swapped between screens: the options
 * form, a step-by-step progress list, a success page, an error page and an uninstall confirmation.
 * The constructor picks the first screen from the startup error, the context's uninstall flag and
 * its install blocker. Confirming a screen starts the setup engine on a thread-pool task. An
 * IProgress callback moves the step marks and the bar, and a continuation posts back to the UI
 * thread to show the outcome. The shared _busy flag blocks closing the window while the engine
 * runs, and each screen installs its own footer buttons through SetButtons.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Selbedex.Player.Setup.Engine;
using System.Diagnostics;
using System.ComponentModel;

namespace Selbedex.Player.Setup.Ui;

/// <summary>The brand-styled wizard: welcome → progress → done / error, or
/// the uninstall confirmation. One window, steps swapped in its body.</summary>
public sealed class SetupWindow : Window
{
    // Brand colours (cinematic-dark + gold)
    private static readonly IBrush Accent = new SolidColorBrush(Color.Parse("#FFC107"));
    /// <summary>
    /// Danger colours error text, the failure badge and the admin warning; Muted is for hints and
    /// pending steps; Line for borders and empty step circles; Card is the background of the
    /// warnings box.
    /// </summary>
    private static readonly IBrush Danger = new SolidColorBrush(Color.Parse("#E5484D"));
    private static readonly IBrush Muted = new SolidColorBrush(Color.Parse("#9AA0A8"));
    private static readonly IBrush Text = new SolidColorBrush(Color.Parse("#E6E8EB"));
    private static readonly IBrush Line = new SolidColorBrush(Color.Parse("#2A2F36"));
    private static readonly IBrush Card = new SolidColorBrush(Color.Parse("#181B20"));

    private readonly SetupContext _ctx;
    /// <summary>
    /// Every Show* method replaces this control's Content, so only one screen exists at a time; it
    /// sits inside _scroll so long pages scroll while the header and footer stay put.
    /// </summary>
    private readonly ContentControl _body = new();
    /// <summary>
    /// Kept as a field so the Expander handler on the options form can scroll the body to its end.
    /// </summary>
    private readonly ScrollViewer _scroll;
    /// <summary>
    /// Created once and placed in the footer by Footer; later screens only refill its children
    /// through SetButtons, never replace the panel.
    /// </summary>
    private readonly StackPanel _buttons = new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 10,
        HorizontalAlignment = HorizontalAlignment.Right,
    };
    /// <summary>
    /// True from just before the engine task starts until its continuation runs on the UI thread;
    /// the Closing handler cancels every close request while it is set.
    /// </summary>
    private bool _busy;

    public SetupWindow(SetupContext ctx, string? startupError)
    {
        _ctx = ctx;
        Title = ctx.ShowUninstall ? "Удаление SELBEDEX Player" : "Установка SELBEDEX Player";
        Width = 640;
        Height = 600;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.Parse("#121417"));
        // An unreadable icon asset leaves the default window icon instead of aborting startup;
        // only IO and invalid-operation errors are swallowed, anything else propagates.
        try
        {
            Icon = new WindowIcon(AssetLoader.Open(new Uri(
                "avares://SELBEDEX-Player-Setup/Assets/selbedex.ico")));
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
        }

        // Header row and footer row size to content, and the star row gives the scrolling body all
        // remaining height, so the button bar stays pinned to the bottom.
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        root.Children.Add(Header());
        _body.Margin = new Thickness(40, 20, 40, 16);
        // With horizontal scrolling disabled, the body is measured at the viewport width, so
        // wrapping text wraps instead of widening the page.
        _scroll = new ScrollViewer
        {
            Content = _body,
            [Grid.RowProperty] = 1,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        };
        root.Children.Add(_scroll);
        // Footer reads _ctx and sets the grid column on _buttons, so it must run after _ctx is
        // assigned.
        root.Children.Add(Footer());
        Content = root;
        Closing += (_, e) =>
        {
            // Blocks both the title-bar close button and any Close call while the engine is
            // working; once _busy is cleared the window closes normally.
            if (_busy) e.Cancel = true;
        };

        // The order decides which screen wins: a startup error beats uninstall, and uninstall
        // beats an install blocker; each branch returns, so exactly one initial screen is built.
        if (startupError is not null)
        {
            ShowError("Неверные параметры запуска", startupError, failed: true);
            return;
        }
        if (ctx.ShowUninstall)
        {
            ShowUninstallConfirm();
            return;
        }
        // A null result means installing may proceed; otherwise the returned text is shown as the
        // error message and the exit code is set to failed.
        var blocker = ctx.InstallBlocker();
        if (blocker is not null)
        {
            ShowError("Установить не получится", blocker, failed: true);
            return;
        }
        ShowWelcome();
    }

    /// <summary>
    /// Static because it needs no window state; the lock-up is the logo image (or a text fallback)
    /// followed by a bordered caption box.
    /// </summary>
    private static Control Header()
    {
        var bar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Margin = new Thickness(40, 30, 40, 4),
        };
        // Logo lock-up: the CYROTRA mark, or a text wordmark if the asset
        // cannot be loaded.
        try
        {
            // Loading the bitmap inside the try means a missing asset falls through to the text
            // wordmark below; as with the icon, only IO and invalid-operation errors are caught.
            var bmp = new Bitmap(AssetLoader.Open(new Uri(
                "avares://SELBEDEX-Player-Setup/Assets/cyrotra_logo.png")));
            bar.Children.Add(new Image
            {
                Source = bmp,
                Height = 30,
                Stretch = Avalonia.Media.Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            bar.Children.Add(new TextBlock
            {
                Text = "SELBEDEX",
                FontSize = 26,
                FontWeight = FontWeight.Bold,
                Foreground = Accent,
            });
        }
        bar.Children.Add(new Border
        {
            BorderBrush = Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 3),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = "PLAYER",
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = Muted,
                LetterSpacing = 2,
            },
        });
        return bar;
    }

    private Control Footer()
    {
        // Uses the payload's version name and falls back to the build's own version when the
        // context has no payload.
        var version = _ctx.Payload?.Version.Name ?? SetupBuild.Version;
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        grid.Children.Add(new TextBlock
        {
            Text = "CYROTRA · версия " + version + (_ctx.DryRun ? " · пробный прогон" : ""),
            Classes = { "muted" },
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 12, 0),
        });
        // The buttons go in the Auto column on the right; the version text in the star column is
        // trimmed with an ellipsis rather than pushing them off.
        _buttons[Grid.ColumnProperty] = 1;
        grid.Children.Add(_buttons);
        return new Border
        {
            [Grid.RowProperty] = 2,
            BorderBrush = Line,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(40, 16),
            Child = grid,
        };
    }

    /// <summary>
    /// Clears the previous screen's buttons first; calling it with no arguments leaves the footer
    /// empty, which ShowProgress does so nothing can be clicked during a run.
    /// </summary>
    private void SetButtons(params Button[] buttons)
    {
        _buttons.Children.Clear();
        foreach (var b in buttons) _buttons.Children.Add(b);
    }

    /// <summary>
    /// Enter activates only a primary button, and Escape only a secondary one whose label is
    /// exactly the cancel text, so the secondary open-log button and danger buttons react to
    /// neither key.
    /// </summary>
    private static Button Btn(string text, string cls, Action onClick)
    {
        var b = new Button { Content = text };
        b.Classes.Add(cls);
        b.IsDefault = cls == "primary";
        b.IsCancel = cls == "secondary" && text == "Отмена";
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>
    /// Short helper that creates a text block carrying one style class such as title, body or
    /// muted.
    /// </summary>
    private static TextBlock T(string text, string cls)
    {
        var tb = new TextBlock { Text = text };
        tb.Classes.Add(cls);
        return tb;
    }

    // ---- welcome ------------------------------------------------------

    private void ShowWelcome()
    {
        // The context's current options seed every field of the form, so a re-run shows the values
        // already in effect.
        var o = _ctx.Options;
        // A plan whose mode is Install gets a fixed title and an intro with the version; any other
        // mode shows the plan's own headline and a note that existing data is kept.
        var plan = _ctx.PlanFor(o);
        var version = _ctx.Payload!.Version;

        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(T(plan.Mode == SetupMode.Install
            ? "Установка SELBEDEX Player" : plan.Headline, "title"));
        panel.Children.Add(T(plan.Mode == SetupMode.Install
            ? $"Плеер рекламных экранов SELBEDEX, версия {version.Name}. Установка займёт около минуты."
            : "Настройки, сопряжение с кабинетом и скачанные ролики сохранятся.", "muted"));

        // Each Option call hands back its checkbox through out, so the confirm handler below can
        // read the user's final choice.
        var autostart = Option("Запускать автоматически при включении компьютера",
            "Плеер стартует сам после включения и перезапускается при сбое", o.Autostart, out var cbAutostart);
        var kiosk = Option("Настроить компьютер как рекламный экран",
            "Без сна и заставки, без уведомлений, Windows Update не перезагружает днём, точное время",
            o.Kiosk, out var cbKiosk);
        var shortcut = Option("Ярлык «Настройки SELBEDEX» на рабочем столе",
            "Открывает панель настройки плеера: размер и положение картинки, яркость, сервер",
            o.Shortcut, out var cbShortcut);

        var checks = new StackPanel { Spacing = 14, Margin = new Thickness(0, 22, 0, 6) };
        checks.Children.Add(autostart);
        checks.Children.Add(kiosk);
        checks.Children.Add(shortcut);
        panel.Children.Add(checks);

        // Null kiosk credentials show as empty boxes; the password box masks its characters.
        var server = new TextBox { Text = o.ServerUrl, Watermark = "https://device.adnav.example/" };
        var user = new TextBox { Text = o.KioskUser ?? "", Watermark = "Пользователь (например, kiosk)" };
        var pass = new TextBox { Text = o.KioskPassword ?? "", Watermark = "Пароль", PasswordChar = '•' };
        // Columns "*,10,*" split the row into two equal halves with a 10-pixel gap; the user box
        // stays in column 0 and the password box goes to column 2.
        var creds = new Grid { ColumnDefinitions = new ColumnDefinitions("*,10,*") };
        creds.Children.Add(user);
        pass[Grid.ColumnProperty] = 2;
        creds.Children.Add(pass);
        var advanced = new Expander
        {
            Header = "Дополнительно",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 12, 0, 0),
            Content = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    T("Адрес сервера", "body"),
                    server,
                    T("Обычно менять не нужно.", "muted"),
                    new Border { Height = 8 },
                    T("Автоматический вход в Windows (необязательно)", "body"),
                    creds,
                    T("Если указать, компьютер после включения сам войдёт под этим пользователем — " +
                      "плеер запустится без клавиатуры. Пользователя, которого ещё нет, установщик создаст. " +
                      "Работает вместе с «Настроить компьютер как рекламный экран».", "muted"),
                },
            },
        };
        // A non-default URL or a configured auto-login must not be
        // invisible — open the section on re-install.
        if (o.ServerUrl != Product.DefaultServerUrl || o.KioskUser is not null)
            advanced.IsExpanded = true;
        // The expander opens below the fold; scroll once after it has been
        // measured so its content is in view.
        advanced.Expanded += (_, _) => Dispatcher.UIThread.Post(
            () => _scroll.ScrollToEnd(), DispatcherPriority.Background);
        // The hidden error line is added after the expander, so it appears at the bottom of the
        // scrolling form.
        panel.Children.Add(advanced);

        // Stays hidden until Fail sets its text; it is never hidden again, so a later failed
        // attempt only replaces the message.
        var error = new TextBlock
        {
            Foreground = Danger,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            IsVisible = false,
            Margin = new Thickness(0, 8, 0, 0),
        };
        panel.Children.Add(error);

        _body.Content = panel;
        SetButtons(
            Btn("Отмена", "secondary", Close),
            Btn(plan.ActionLabel, "primary", () =>
            {
                // Either field non-empty must mean: both filled, or both empty
                // (= not configured). The error is a TextBlock inside the
                // scrolling body, so the button bar does not move.
                void Fail(string text)
                {
                    error.Text = text;
                    error.IsVisible = true;
                    advanced.IsExpanded = true;
                }

                // NormalizeServerUrl returns null for an address it rejects; the message shown
                // then asks for an https address.
                var url = CommandLine.NormalizeServerUrl(server.Text);
                if (url is null)
                {
                    Fail("Адрес сервера должен начинаться с https:// — " +
                         "например, https://device.adnav.example/");
                    return;
                }
                // The user name is trimmed and blank becomes null, e.g. "  kiosk " gives "kiosk";
                // the password is not trimmed, and only an empty one becomes null, so a password
                // of spaces is kept as typed.
                var u = string.IsNullOrWhiteSpace(user.Text) ? null : user.Text.Trim();
                var p = string.IsNullOrEmpty(pass.Text) ? null : pass.Text;
                // True when exactly one of the two is null, i.e. only one field was filled; both
                // null means auto-login is off.
                if ((u is null) != (p is null))
                {
                    Fail("Для автоматического входа укажите и пользователя, и пароль (или оставьте оба поля пустыми).");
                    return;
                }
                // IsChecked is a nullable bool, so comparing with true treats an indeterminate box
                // as unchecked; auto-login is refused unless the kiosk box is ticked.
                if (u is not null && cbKiosk.IsChecked != true)
                {
                    Fail("Автоматический вход настраивается вместе с " +
                         "«Настроить компьютер как рекламный экран» — включите эту галочку.");
                    return;
                }
                // The with expression copies the options and replaces only the form's fields;
                // everything else, such as NoStart or DryRun-related settings, is carried over
                // unchanged.
                RunInstall(o with
                {
                    ServerUrl = url,
                    Autostart = cbAutostart.IsChecked == true,
                    Kiosk = cbKiosk.IsChecked == true,
                    Shortcut = cbShortcut.IsChecked == true,
                    KioskUser = u,
                    KioskPassword = p,
                });
            }));
    }

    /// <summary>
    /// Returns the checkbox itself as the control; the title and hint sit inside it, so clicking
    /// either text toggles the box.
    /// </summary>
    private static Control Option(string title, string hint, bool isChecked, out CheckBox box)
    {
        // Top content alignment keeps the box level with the first line of the title when the hint
        // wraps.
        box = new CheckBox { IsChecked = isChecked, VerticalContentAlignment = VerticalAlignment.Top };
        box.Content = new StackPanel
        {
            Spacing = 2,
            MaxWidth = 510,
            Margin = new Thickness(4, 0, 0, 0),
            Children =
            {
                new TextBlock
                {
                    // MaxWidth 510 on the panel above keeps both lines wrapping inside the body,
                    // which is 560 pixels wide: 640 minus the 40-pixel margins on each side.
                    Text = title, FontSize = 14, Foreground = Text,
                    TextWrapping = TextWrapping.Wrap,
                },
                new TextBlock
                {
                    Text = hint, FontSize = 12.5, Foreground = Muted,
                    TextWrapping = TextWrapping.Wrap,
                },
            },
        };
        return box;
    }

    // ---- progress & results -------------------------------------------

    private (List<StepRow> rows, ProgressBar bar, TextBlock pct) ShowProgress(
        string title, IReadOnlyList<SetupStep> steps)
    {
        // Builds one row per step in the given order; the returned list's index is the step index
        // that Reporter compares against.
        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(T(title, "title"));
        panel.Children.Add(T("Не выключайте компьютер. Обычно это занимает около минуты.", "muted"));

        var rows = new List<StepRow>();
        var list = new StackPanel { Spacing = 14, Margin = new Thickness(0, 26, 0, 26) };
        foreach (var step in steps)
        {
            var mark = new Border { Width = 24, Height = 24 };
            var label = new TextBlock
            {
                Text = InstallPlan.StepTitle(step),
                FontSize = 15,
                Foreground = Muted,
                VerticalAlignment = VerticalAlignment.Center,
            };
            list.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 14,
                Children = { mark, label },
            });
            var row = new StepRow { Mark = mark, Label = label };
            // Every row starts with an empty circle and muted label until the first progress
            // report arrives.
            SetMark(row, Mark.Pending);
            rows.Add(row);
        }
        panel.Children.Add(list);

        var bar = new ProgressBar { Minimum = 0, Maximum = 100, Value = 0 };
        var pct = new TextBlock { Text = "0 %", Classes = { "muted" }, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 6, 0, 0) };
        panel.Children.Add(bar);
        panel.Children.Add(pct);

        _body.Content = panel;
        // An empty footer together with _busy means the run cannot be cancelled or closed from the
        // window.
        SetButtons();
        return (rows, bar, pct);
    }

    /// <summary>
    /// Keeps a step's circle and label together so SetMark can restyle both.
    /// </summary>
    private sealed class StepRow
    {
        public required Border Mark { get; init; }
        public required TextBlock Label { get; init; }
    }

    private enum Mark { Pending, Current, Done }

    /// <summary>
    /// Replaces the circle's child on every call, so a row can move between any two states; the
    /// label is muted only while pending and semi-bold only while current.
    /// </summary>
    private static void SetMark(StepRow row, Mark m)
    {
        row.Label.Foreground = m == Mark.Pending ? Muted : Text;
        row.Label.FontWeight = m == Mark.Current ? FontWeight.SemiBold : FontWeight.Normal;
        row.Mark.Child = m switch
        {
            Mark.Done => new Border
            {
                Width = 24, Height = 24, CornerRadius = new CornerRadius(12),
                Background = Accent,
                Child = new Avalonia.Controls.Shapes.Path
                {
                    Data = Geometry.Parse("M 7,12.5 L 10.5,16 L 17,8.5"),
                    Stroke = new SolidColorBrush(Color.Parse("#111214")),
                    StrokeThickness = 2.4,
                    StrokeLineCap = PenLineCap.Round,
                    StrokeJoin = PenLineJoin.Round,
                },
            },
            Mark.Current => new Border
            {
                Width = 24, Height = 24, CornerRadius = new CornerRadius(12),
                BorderBrush = Accent, BorderThickness = new Thickness(2),
                Child = new Avalonia.Controls.Shapes.Ellipse
                {
                    Width = 8, Height = 8, Fill = Accent,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
            _ => new Border
            {
                Width = 24, Height = 24, CornerRadius = new CornerRadius(12),
                BorderBrush = Line, BorderThickness = new Thickness(2),
            },
        };
    }

    /// <summary>
    /// Created on the UI thread, so Progress&lt;T&gt; invokes the callback through that thread's
    /// synchronization context even though the engine reports from a pool thread.
    /// </summary>
    private IProgress<SetupProgress> Reporter(List<StepRow> rows, ProgressBar bar, TextBlock percent)
    {
        return new Progress<SetupProgress>(p =>
        {
            // With 4 rows and StepIndex 2, rows 0 and 1 are Done, row 2 Current and row 3 Pending;
            // on the last step, Overall of 1.0 or more turns it Done instead of Current.
            for (var i = 0; i < rows.Count; i++)
                SetMark(rows[i], i < p.StepIndex ? Mark.Done
                    : i == p.StepIndex ? (p.Overall >= 1.0 && i == rows.Count - 1 ? Mark.Done : Mark.Current)
                    : Mark.Pending);
            // The bar keeps one decimal while the label floors, e.g. Overall 0.4567 gives a bar of
            // 45.7 and a label of 45 %, so the label reaches 100 % only at full completion.
            bar.Value = Math.Round(p.Overall * 100.0, 1);
            percent.Text = $"{Math.Floor(p.Overall * 100.0):0} %";
        });
    }

    private void RunInstall(SetupOptions o)
    {
        // The plan is rebuilt from the options the user just confirmed rather than reused from the
        // welcome screen, so the progress steps match what the engine will run.
        var plan = _ctx.PlanFor(o);
        var (rows, bar, pct) = ShowProgress(
            plan.Mode == SetupMode.Install ? "Установка…"
            : plan.Mode == SetupMode.Upgrade ? "Обновление…" : "Переустановка…",
            plan.Steps);
        var progress = Reporter(rows, bar, pct);
        // Set before the task starts so a close request cannot slip in between.
        _busy = true;
        // The engine runs off the UI thread with CancellationToken.None, so once started it always
        // runs to success or failure.
        Task.Run(() =>
            new SetupEngine(_ctx.Layout, _ctx.System, _ctx.Log)
                .Install(o, _ctx.Payload!, plan, progress, CancellationToken.None))
            .ContinueWith(t => Dispatcher.UIThread.Post(() =>
            {
                _busy = false;
                if (t.IsCompletedSuccessfully)
                {
                    // Marks every step done and fills the bar even if the last progress report
                    // stopped short of 1.0.
                    foreach (var row in rows) SetMark(row, Mark.Done);
                    bar.Value = 100;
                    ShowDone(t.Result, o);
                }
                else
                {
                    // GetBaseException unwraps the AggregateException from the task; a cancelled
                    // task has a null Exception, so the fallback keeps logging and the message
                    // from receiving null.
                    var ex = t.Exception?.GetBaseException() ?? new InvalidOperationException("unknown");
                    _ctx.Log.Error("install failed", ex);
                    ShowError("Не удалось установить плеер", HumanErrors.Describe(ex), failed: true);
                }
            }));
    }

    /// <summary>
    /// Round 56-pixel badge: an accent circle with a drawn check mark on success, or a danger
    /// circle with an exclamation mark on failure.
    /// </summary>
    private static Control Badge(bool ok)
    {
        return new Border
        {
            Width = 56, Height = 56, CornerRadius = new CornerRadius(28),
            Background = ok ? Accent : Danger,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 6, 0, 12),
            Child = ok
                ? new Avalonia.Controls.Shapes.Path
                {
                    Data = Geometry.Parse("M 16,29 L 24,37 L 40,20"),
                    Stroke = new SolidColorBrush(Color.Parse("#111214")),
                    StrokeThickness = 4.5,
                    StrokeLineCap = PenLineCap.Round,
                    StrokeJoin = PenLineJoin.Round,
                }
                : new TextBlock
                {
                    Text = "!", FontSize = 30, FontWeight = FontWeight.Bold,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
        };
    }

    /// <summary>
    /// The headline depends on whether the engine reports the player as running; the kiosk,
    /// shortcut and warning notes are added independently after it.
    /// </summary>
    private void ShowDone(SetupResult r, SetupOptions o)
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(Badge(ok: true));
        if (r.PlayerStarted)
        {
            panel.Children.Add(T("Готово! Плеер запущен.", "title"));
            panel.Children.Add(T("Код для подключения появится на экране. Введите его в кабинете SELBEDEX, " +
                                 "в карточке экрана — и реклама начнёт показываться.", "body"));
        }
        else
        {
            panel.Children.Add(T("Готово! Плеер установлен.", "title"));
            // When the player was not started, NoStart or disabled autostart means nothing will
            // launch it, so only the plain message fits; otherwise it starts at the next Windows
            // sign-in.
            panel.Children.Add(T(o.NoStart || !o.Autostart
                ? "Плеер установлен, но не запущен."
                : "Плеер запустится автоматически при следующем входе в Windows. " +
                  "Код для подключения появится на экране.", "body"));
        }
        if (o.Kiosk)
            panel.Children.Add(T("Часть настроек компьютера вступит в силу после перезагрузки.", "muted"));
        if (o.Shortcut)
            panel.Children.Add(T("Настройки плеера — ярлык «Настройки SELBEDEX» на рабочем столе " +
                                 "или Ctrl+Shift+F12.", "muted"));
        // The notes box, with its log path, is shown only when the engine returned at least one
        // warning.
        if (r.Warnings.Count > 0) panel.Children.Add(Notes(r.Warnings));
        _body.Content = panel;
        SetButtons(Btn("Закрыть", "primary", Close));
    }

    /// <summary>
    /// Lists each warning as a bullet and ends with the log path in a selectable block so it can be
    /// copied; a dash stands in when there is no log path.
    /// </summary>
    private Control Notes(IReadOnlyList<string> warnings)
    {
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(new TextBlock { Text = "Обратите внимание", FontWeight = FontWeight.SemiBold, Foreground = Accent, FontSize = 13 });
        foreach (var w in warnings)
            panel.Children.Add(new TextBlock { Text = "• " + w, Foreground = Text, FontSize = 13, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new SelectableTextBlock
        {
            Text = "Журнал: " + (_ctx.Log.Path ?? "—"),
            Foreground = Muted, FontSize = 12, TextWrapping = TextWrapping.Wrap,
        });
        return new Border
        {
            Padding = new Thickness(14, 10),
            CornerRadius = new CornerRadius(6),
            Background = Card,
            BorderBrush = Accent,
            BorderThickness = new Thickness(3, 0, 0, 0),
            Margin = new Thickness(0, 12, 0, 0),
            Child = panel,
        };
    }

    /// <summary>
    /// Only a true failed flag sets the process exit code to Failed; every call in this window
    /// passes true, and the window stays open showing the error.
    /// </summary>
    private void ShowError(string title, string message, bool failed)
    {
        if (failed) SetupApp.ExitCode = ExitCode.Failed;
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(Badge(ok: false));
        panel.Children.Add(T(title, "title"));
        panel.Children.Add(T(message, "body"));
        // The log section and the open-log button both depend on a log path, so without one the
        // page offers only the close button.
        if (_ctx.Log.Path is not null)
        {
            panel.Children.Add(new Border { Height = 6 });
            panel.Children.Add(T("Подробности — в журнале установки:", "muted"));
            panel.Children.Add(new SelectableTextBlock
            {
                Text = _ctx.Log.Path, Foreground = Text, FontSize = 13, TextWrapping = TextWrapping.Wrap,
            });
            panel.Children.Add(T("Если не получается — пришлите этот файл в поддержку SELBEDEX.", "muted"));
        }
        _body.Content = panel;
        var buttons = new List<Button>();
        if (_ctx.Log.Path is not null) buttons.Add(Btn("Открыть журнал", "secondary", OpenLog));
        buttons.Add(Btn("Закрыть", "primary", Close));
        SetButtons(buttons.ToArray());
    }

    /// <summary>
    /// Works only on Windows: the path is quoted so spaces survive as one argument, and the
    /// returned Process is disposed at once because nothing waits on it.
    /// </summary>
    private void OpenLog()
    {
        try
        {
            if (OperatingSystem.IsWindows() && _ctx.Log.Path is not null)
                Process.Start(new ProcessStartInfo("notepad.exe", "\"" + _ctx.Log.Path + "\"")
                    { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Failure to launch the editor is only logged as a warning; the error screen stays as
            // it was.
            _ctx.Log.Warn("cannot open log: " + ex.Message);
        }
    }

    // ---- uninstall ------------------------------------------------------

    private void ShowUninstallConfirm()
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(T("Удалить SELBEDEX Player?", "title"));
        panel.Children.Add(T("Плеер перестанет показывать рекламу на этом компьютере, " +
                             "автозапуск и ярлык будут удалены.", "body"));
        // The installed version line appears only when the context knows the installed name.
        if (_ctx.Installed.Name is not null)
            panel.Children.Add(T($"Установлена версия {_ctx.Installed.Name}.", "muted"));
        // The purge box starts from the context's PurgeData option, so a command-line choice is
        // pre-selected.
        var purge = Option("Удалить также данные (сопряжение, медиа, журналы)",
            "Без этой галочки после повторной установки экран заработает сразу, без нового кода подключения",
            _ctx.Options.PurgeData, out var cbPurge);
        purge.Margin = new Thickness(0, 22, 0, 0);
        panel.Children.Add(purge);
        // Without administrator rights the page shows a red notice, and the delete button below is
        // disabled by the same check, so uninstall cannot start.
        if (!_ctx.System.IsAdministrator())
        {
            panel.Children.Add(new TextBlock
            {
                Text = "Нужны права администратора. Запустите удаление из «Параметры → Приложения».",
                Foreground = Danger,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 12, 0, 0),
            });
        }
        _body.Content = panel;
        // The delete action copies the context options with Uninstall forced on and PurgeData
        // taken from the checkbox at click time.
        var delete = Btn("Удалить", "danger", () => RunUninstall(_ctx.Options with
        {
            Uninstall = true,
            PurgeData = cbPurge.IsChecked == true,
        }));
        delete.IsEnabled = _ctx.System.IsAdministrator();
        SetButtons(Btn("Отмена", "secondary", Close), delete);
    }

    /// <summary>
    /// Its steps come from the fixed uninstall plan, not from the options; like install, it runs on
    /// a pool thread without a cancellation token.
    /// </summary>
    private void RunUninstall(SetupOptions o)
    {
        var plan = InstallPlan.ForUninstall();
        var (rows, bar, pct) = ShowProgress("Удаление…", plan.Steps);
        var progress = Reporter(rows, bar, pct);
        _busy = true;
        Task.Run(() =>
                new SetupEngine(_ctx.Layout, _ctx.System, _ctx.Log)
                    .Uninstall(o, _ctx.SelfPath, progress))
            .ContinueWith(t => Dispatcher.UIThread.Post(() =>
            {
                _busy = false;
                // On failure the error page replaces the progress view and the method returns
                // before the success page is built.
                if (!t.IsCompletedSuccessfully)
                {
                    var ex = t.Exception?.GetBaseException() ?? new InvalidOperationException("unknown");
                    _ctx.Log.Error("uninstall failed", ex);
                    ShowError("Не удалось удалить плеер", HumanErrors.Describe(ex), failed: true);
                    return;
                }
                var panel = new StackPanel { Spacing = 8 };
                panel.Children.Add(Badge(ok: true));
                panel.Children.Add(T("SELBEDEX Player удалён.", "title"));
                // When data was kept, the message names the context layout's data root, where
                // pairing and settings remain.
                panel.Children.Add(T(o.PurgeData
                        ? "Данные плеера тоже удалены."
                        : $"Сопряжение и настройки сохранены в {_ctx.Layout.DataRoot} — " +
                          "после повторной установки экран заработает без нового кода.",
                    "muted"));
                if (t.Result.Warnings.Count > 0) panel.Children.Add(Notes(t.Result.Warnings));
                _body.Content = panel;
                SetButtons(Btn("Закрыть", "primary", Close));
            }));
    }
}
