 
/*
 * Lists the power-off save states, from idle through saving, waiting, finalizing and error.
 */
namespace Devices
{
	public enum PowerOffState { 
		Idle, 
		Saving, 
		SavedWaitingForSignalReset, 
		SavedWaitingForNormalSave, 
		FinalizingNormalSave, 
		SaveError 
	}
}
