namespace HangarControl.Services.LogitechFip;

/// <summary>
/// One particular FIP: its soft buttons and the pages bound to them.
/// </summary>
public sealed class FipSetup
{
    public List<FipPage> Pages { get; set; } = new();
    /// <summary>
    /// Every assignment method sets this. Load treats false as a setup whose pages still need
    /// buttons laid out in page order.
    /// </summary>
    public bool ButtonsAssigned { get; set; }

    /// <summary>
    /// The page this button leads to, if any.
    /// </summary>
    public FipPage? PageFor(string control) =>
        Pages.FirstOrDefault(p => string.Equals(p.Button, control, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Gives the page the first free soft button, for the Button mode —
    /// nothing to assign by hand. False when every button already has
    /// a page.
    /// </summary>
    public bool GiveFreeButton(FipPage page)
    {
        if (page.Button is not null)
        {
            // A page that already has a button keeps it and reports success without touching
            // ButtonsAssigned.
            return true;
        }

        // Buttons are tried from S1 to S6. A button is free when no page in Pages holds it,
        // compared ignoring case.
        string? free = SButtons.FirstOrDefault(b => PageFor(b) is null);
        if (free is null)
        {
            return false;
        }

        page.Button = free;
        ButtonsAssigned = true;
        return true;
    }

    /// <summary>
    /// Lays the pages onto the buttons in page order — the first page
    /// takes the first button, and so on; pages beyond the last button
    /// get none.
    /// </summary>
    public void ButtonsInPageOrder()
    {
        for (int i = 0; i < Pages.Count; i++)
        {
            // Replaces any earlier assignment. With eight pages, the seventh and eighth get null.
            Pages[i].Button = i < SButtons.Length ? SButtons[i] : null;
        }

        ButtonsAssigned = true;
    }

    /// <summary>
    /// Moves a soft button from whatever page has it to this page.
    /// </summary>
    public void SetButton(FipPage page, string? control)
    {
        if (control is not null)
        {
            // Keeps each button on at most one page. A null control only clears this page's
            // button.
            foreach (FipPage other in Pages)
            {
                if (!ReferenceEquals(other, page) &&
                    string.Equals(other.Button, control, StringComparison.OrdinalIgnoreCase))
                {
                    other.Button = null;
                }
            }
        }

        page.Button = control;
        ButtonsAssigned = true;
    }

    /// <summary>
    /// The FIP's six soft buttons, S1–S6.
    /// </summary>
    public static readonly string[] SButtons = { "S1", "S2", "S3", "S4", "S5", "S6" };
}
