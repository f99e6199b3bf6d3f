/// <summary>
/// Groups the delegate signatures for installer progress, completion, error and alert callbacks.
/// </summary>
public class InstallerEventDelegate
{
	public delegate void LoadProgress(float percent, string tips);
	public delegate void LoadCompeted();
	public delegate void LoadError(string msg);
	public delegate void AlertCallBack(int type);
}
