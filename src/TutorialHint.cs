using System;

/// <summary>
/// One context hint: shown until its signal is received. The texts may hold {Map/Action}
/// placeholders for the bound control; a localization key, when set, replaces them.
/// </summary>
[Serializable]
public class TutorialHint
{
    public TutorialSignal completedBy;
    public string keyboardText;
    public string gamepadText;
    public string localizationKey;

    public TutorialHint(TutorialSignal completedBy, string keyboardText)
    {
        this.completedBy = completedBy;
        this.keyboardText = keyboardText;
    }
}
