/// <summary>
/// Callback shapes for installer progress, completion, error and alert events.
/// </summary>
public class InstallerEventDelegate
{
	public delegate void LoadProgress(System.Single percent, System.String tips);
	public delegate void LoadCompeted();
	public delegate void LoadError(System.String msg);
	public delegate void AlertCallBack(System.Int32 type);
}
