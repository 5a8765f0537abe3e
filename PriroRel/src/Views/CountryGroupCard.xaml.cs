/*
 * Renders one server option as a selectable card and reports clicks on it. Bind stores the server
 * and fills the flag, name, country and endpoint, protocol, an optional route badge, a latency
 * badge, the selected and recommended badges, and an accessible name. The latency badge's text,
 * colour and tooltip depend on the measured ping and how it was measured. A click raises
 * ServerSelected with the server from the most recent Bind, so nothing is raised before the first
 * Bind.
 */
using System;
using System.Linq;
using PriroRel.Core.Api;
using PriroRel.Helpers;
using Microsoft.UI;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace PriroRel.Views;

public sealed partial class CountryGroupCard : UserControl
{
    private ServerOption? _server;

    public event EventHandler<ServerOption>? ServerSelected;

    public CountryGroupCard()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Chooses a colour by ping band. No value and Unknown kind uses the theme's secondary text
    /// colour, and no value otherwise uses a fixed grey. Up to 90 ms, 91–180 ms and above 180 ms
    /// each map to a fixed colour, so for example 150 falls in the middle band.
    /// </summary>
    private static Windows.UI.Color PingColor(int? pingMs, ServerLatencyKind kind)
    {
        return pingMs switch
        {
            null when kind == ServerLatencyKind.Unknown => UiResources.GetColor("TextSecondary"),
            null => ColorHelper.FromArgb(255, 138, 146, 168),
            <= 90 => ColorHelper.FromArgb(255, 74, 222, 128),
            <= 180 => ColorHelper.FromArgb(255, 245, 197, 66),
            _ => ColorHelper.FromArgb(255, 255, 138, 61)
        };
    }

    /// <summary>
    /// Arms are tried in order, so a measured value wins over kind-only arms. 42 ms with
    /// IcmpApproximate reads "≈ 42 ms". No value with Tcp reads as a timeout. No value with Unknown
    /// depends on whether pinging is in progress.
    /// </summary>
    private static string PingLabel(ServerOption server, bool isPinging)
    {
        return server switch
        {
            { PingMs: { } value, LatencyKind: ServerLatencyKind.IcmpApproximate } => $"≈ {value} ms",
            { PingMs: { } value } => $"{value} ms",
            { LatencyKind: ServerLatencyKind.IcmpApproximate } => "ping недоступен",
            { LatencyKind: ServerLatencyKind.Tcp } => "таймаут",
            _ => isPinging ? "проверка…" : "не проверен"
        };
    }

    private static string PingTooltip(ServerOption server)
    {
        return server.LatencyKind switch
        {
            ServerLatencyKind.Tcp => server.PingMs.HasValue
                ? "Медиана трёх TCP-подключений к серверу."
                : "TCP-подключение не ответило за отведённое время.",
            ServerLatencyKind.IcmpApproximate => server.PingMs.HasValue
                ? "Приблизительная ICMP-задержка до UDP-узла. Это не проверка Hysteria2-туннеля."
                : "UDP-узел не отвечает на ICMP. Это не означает, что Hysteria2 недоступен.",
            _ => "Задержка ещё не измерена."
        };
    }

    public void Bind(ServerOption server, string? selectedId, bool isPinging, bool isRecommended)
    {
        _server = server;
        FlagImages.Apply(FlagImage, server.CountryCode);
        ServerNameText.Text = server.ServerName;
        CountryText.Text = string.IsNullOrWhiteSpace(server.Country)
            ? server.EndpointLabel
            : $"{server.Country}  ·  {server.EndpointLabel}";
        ProtocolText.Text = server.ProtocolLabel;
        RouteText.Text = server.RouteLabel;
        RouteBadge.Visibility = string.IsNullOrWhiteSpace(server.RouteLabel)
            ? Visibility.Collapsed
            : Visibility.Visible;

        PingText.Text = PingLabel(server, isPinging);
        var pingColor = PingColor(server.PingMs, server.LatencyKind);
        PingText.Foreground = new SolidColorBrush(pingColor);
        // Alpha 89 of 255 gives the border a translucent tint of the same ping colour.
        PingBadge.BorderBrush = new SolidColorBrush(ColorHelper.FromArgb(89, pingColor.R, pingColor.G, pingColor.B));
        ToolTipService.SetToolTip(PingBadge, PingTooltip(server));

        // Ordinal comparison. A null selectedId matches only a server whose Id is also null.
        var isSelected = string.Equals(server.Id, selectedId, StringComparison.Ordinal);
        RootButton.IsChecked = isSelected;
        SelectedBadge.Visibility = isSelected ? Visibility.Visible : Visibility.Collapsed;
        // The recommended badge is hidden on the selected card, so the two badges never show
        // together.
        RecommendedBadge.Visibility = isRecommended && !isSelected ? Visibility.Visible : Visibility.Collapsed;
        RootBorder.BorderBrush = UiResources.GetBrush(isSelected ? "LumenGold" : "WorkspaceBorder");
        RootBorder.Background = UiResources.GetBrush(isSelected ? "AccentSoftBrush" : "NightSurface");
        RootButton.IsEnabled = true;
        // The accessible name joins only the non-blank parts with ", ", for example "name,
        // country, label, 42 ms, выбран".
        AutomationProperties.SetName(RootButton, string.Join(", ", new[]
        {
            server.ServerName,
            server.Country,
            server.DisplayLabel,
            PingText.Text,
            isSelected ? "выбран" : null,
            isRecommended ? "рекомендуемый" : null
        }.Where(part => !string.IsNullOrWhiteSpace(part))));
    }

    private void OnCardClick(object sender, RoutedEventArgs e)
    {
        if (_server != null)
        {
            ServerSelected?.Invoke(this, _server);
        }
    }
}
