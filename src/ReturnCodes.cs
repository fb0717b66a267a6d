/*
 * Return codes of the modem layer. SUCCESS is 0 and errors are negative, apart from the RH_Error
 * values the head answers with.
 */
public enum ReturnCodes
{
    SUCCESS = 0,

    E_MODEM_API_INVALID_SESSION = -1001,
    E_MODEM_API_INVALID_TEST_MODE = -1002,

    E_MODEM_PROXY_SESSION_OPEN = -1101,
    E_MODEM_PROXY_SESSION_LOCKED = -1102,
    E_MODEM_PROXY_SESSION_CLOSE = -1103,
}
