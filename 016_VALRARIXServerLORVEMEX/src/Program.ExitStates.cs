namespace VALRARIX.Server.LORVEMEX
{
	static partial class Program
	{
		/// <summary>
		/// LORVEMEX.exe's exit codes: Success unless the integration or the program failed.
		/// </summary>
		enum ExitStates
		{
			Success = 0,
			Error = 1,
		}
	}
}
