/// <summary>
/// An app icon on the phone or the computer. Apps without conditions are always available.
/// </summary>
public interface IApp
{
    void StartApp();
    bool IsAvailable => true;
    void RefreshAvailability() { }
}
