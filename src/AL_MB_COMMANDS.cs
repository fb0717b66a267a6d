/*
 * Commands written to a modem's mailbox register; 0 is left for a mailbox that was never written.
 */
public enum AL_MB_COMMANDS
{
    cmdStartRx = 1,
    cmdStopRx = 2,
    cmdStartTx = 3,
    cmdTxTestMode = 4,
    CmdRetrainMode = 5,
}
