/*
 * Log events that trace a chain session in the order its members are declared: start, exit,
 * account creation, host, recharge, open-account checks and first-callback checks.
 */
namespace GalnoZo
{
    public enum BrisatroLogType
    {
        START_GAMECHAIN,
        EXIT_GAMECHAIN ,
        CREATE_ACCOUNT,
        SET_HOST   ,
        RECHARGE   ,
        CHECK_START_OA_AVAILABILITY ,
        CHECK_END_OA_AVAILABILITY,
        OPENACCOUNT ,
        CHECK_START_OA_CONFIRMED,
        CHECK_END_OA_CONFIRMED   ,                        
        CHECK_START_FIRST_CALLBACK_RECEIVED,
        RECEIVED_FIRST_CALLBACK,
        CHECK_END_FIRST_CALLBACK_RECEIVED,
    }
}
