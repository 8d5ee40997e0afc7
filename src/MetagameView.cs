namespace Synotia.JediArena.Runtime
{
    /// <summary>
    /// Parent of the menu screens: each direct child is one screen view, which
    /// MetagameController switches off when a match is entered.
    /// </summary>
    public class MetagameView : View<MetagameApplication>
    {
    }
}
