using System;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace DirectorScoreboard
{
    /// <summary>
    /// One broadcast's ACL reader: its tab, the visible reader view, the hidden view that searches
    /// results and stats, and the state MainWindow keeps between ticks.
    /// </summary>
    internal sealed class ReaderSlot
    {
        internal readonly string Id;
        internal readonly string Label;
        internal readonly TabPage Page;
        internal readonly WebView2 View = new WebView2 { Dock = DockStyle.Fill };
        internal readonly WebView2 ResultView = new WebView2 { Dock = DockStyle.Fill, Visible = false };
        internal string Status = "", Configured = "", EventId = "", Tournament = "", HubUrl = "";
        internal string ResultJob = "", ResultSignature = "", StatsTriedToken = "", FinalRefreshToken = "";
        internal bool Navigating, Prepared, ResultNavigating, ResultSent;
        internal DateTime SearchAt = DateTime.MinValue, StatsStarted = DateTime.MinValue, ResultRetryAt = DateTime.MinValue, LastFinalRefresh = DateTime.MinValue;

        internal ReaderSlot(string id, string label)
        {
            Id = id; Label = label;
            Page = new TabPage(label);
            Page.Controls.Add(View); Page.Controls.Add(ResultView);
        }
    }
}
