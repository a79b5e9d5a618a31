using System.Windows.Media;

namespace WKRace.Client;

// One row of a leaderboard page, filled in when the page comes back.
internal sealed class BoardRowModel
{
    public string Rank { get; set; }
    public string Name { get; set; }
    public string Value { get; set; }
    public string Detail { get; set; }
    public Brush Brush { get; set; }
    public bool CanPlay { get; set; }
    public System.Windows.Input.ICommand? PlayCommand { get; set; }
}

// One saved replay on the replays page.
internal sealed class ReplayRowModel
{
    public string When { get; set; }
    public string Seed { get; set; }
    public string Result { get; set; }
    public string Detail { get; set; }
    public System.Windows.Input.ICommand? PlayCommand { get; set; }
    public System.Windows.Input.ICommand? DeleteCommand { get; set; }
}
