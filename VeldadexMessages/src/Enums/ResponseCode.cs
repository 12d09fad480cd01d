/*
 * Backed by int so that NotApplicable can be -1. OK and OKSecondary alias 0 and 1, so ToString may
 * print either name.
 */
namespace Veldadex.Messages.Enums
{
    public enum ResponseCode : int
    {
        Ok = 0,
        BackupGroup = 1,
        IllegalDopId = 2,
        IllegalDopFloor = 3,
        IllegalNoOfFloors = 4,
        IllegalTimeout = 5,
        IllegalNumberOfCalls = 6,
        IllegalSystemState = 7,
        IllegalValue = 8,
        MessageNotAccepted = 9,
        Unknown = 999,
        OK = Ok,
        OKSecondary = BackupGroup,
        NotApplicable = -1
    }
}
