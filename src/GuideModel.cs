/*
 * Holds the walkthrough's observable state: the current and shown step, button and Not now
 * visibility, the bubble's edge, tail offset, pointing and lit flags, and the pet's name. Step and
 * the offer flag drive the Welcome-After-All exit. Entering Offer marks the welcome offer shown,
 * and RequestClose diverts a close to Offer once while an offer is still available.
 */
namespace FenneFen;

/// <summary>The walkthrough's whole state.</summary>
public sealed class GuideModel : Observable
{
    public GuideModel(bool hasOffer = false)
    {
        this.hasOffer = hasOffer;
    }

    private GuideStep step;
    public GuideStep Step
    {
        get => step;
        set
        {
            if (step == value) return;
            step = value;
            // The mark is made before Notify, so it is already recorded when listeners react to
            // the change.
            if (value == GuideStep.Offer) WelcomeOffer.MarkShown();
            Notify();
        }
    }

    private GuideStep shown;
    public GuideStep Shown
    {
        get => shown;
        set => SetField(ref shown, value);
    }

    private GuideButton button = GuideButton.Next;
    public GuideButton Button
    {
        get => button;
        set => SetField(ref button, value);
    }

    private bool notNow = true;

    public bool NotNow
    {
        get => notNow;
        set => SetField(ref notNow, value);
    }

    /// <summary>Whether the Welcome-After-All exit is available.</summary>
    private bool hasOffer;
    public bool HasOffer => hasOffer;

    private GuideEdge edge = GuideEdge.Bottom;
    public GuideEdge Edge
    {
        get => edge;
        set => SetField(ref edge, value);
    }

    /// <summary>
    /// 144 is half of GuideLayout.Width (288), the same centred offset that Place falls back to.
    /// </summary>
    private double tail = 144;
    public double Tail
    {
        get => tail;
        set => SetField(ref tail, value);
    }

    private bool pointing = true;
    public bool Pointing
    {
        get => pointing;
        set => SetField(ref pointing, value);
    }

    private bool lit = true;
    public bool Lit
    {
        get => lit;
        set => SetField(ref lit, value);
    }

    /// <summary>
    /// Qualified with the namespace because, inside this class, PetName names the property and not
    /// the type.
    /// </summary>
    private string petName = FenneFen.PetName.Current;
    public string PetName
    {
        get => petName;
        set => SetField(ref petName, value);
    }

    /// <summary>The steps the model can settle on now — the full set when the Welcome-After-All exit exists, the tour otherwise.</summary>
    public GuideStep[] Steps => hasOffer ? GuideStep.AllCases : GuideStep.Tour;

    /// <summary>Records whether a first-run offer card is available.
    /// Raises <c>HasOffer</c>.</summary>
    public void SetOffer(bool available)
    {
        hasOffer = available;
        Notify("HasOffer");
    }

    /// <summary>The bubble's close. True lets it; otherwise it steps to the
    /// Welcome-After-All exit first.</summary>
    public bool RequestClose()
    {
        // An offer that isn't ready is dropped first, so the check below lets the close go
        // straight through.
        if (hasOffer && step != GuideStep.Offer && !WelcomeOffer.IsReady) SetOffer(false);
        if (!hasOffer || step == GuideStep.Offer) return true;
        // Example: with an offer available and ready at step Shop, Step becomes Offer and false is
        // returned. A second call finds step Offer and returns true.
        Step = GuideStep.Offer;
        return false;
    }
}
