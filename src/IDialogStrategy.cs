/// <summary>
/// Contract for an action that runs against a given dialog system.
/// </summary>
public interface IDialogStrategy
{
    public void Execute(DialogSystem dialogSystem);
}
