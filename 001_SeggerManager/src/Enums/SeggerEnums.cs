/*
 * Internal enumerations for a flasher device's states and the kinds of programming operation.
 */
namespace SeggerManager.Enums
{
    internal enum FlasherDeviceState { Initialize, ModelChange, VerifyFiles, SelectModel, Ready, Error }
    internal enum SeggerProgrammingOperation { Erase, ProgramOnly, Verify, EraseProgramVerify, Flash }
}
