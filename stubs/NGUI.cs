// Stand-in for the NGUI UI kit: the two widgets' members that SocketServer uses. A label prints
// its text on its own line when set, so a person sees what the screen shows.
public class UILabel
{
    private string shown;

    public string text
    {
        get { return shown; }
        set { shown = value; System.Console.WriteLine(value); }
    }
}

public class UIInput
{
    public string value = string.Empty;
}
