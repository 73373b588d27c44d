/*
 * Flag set of verification steps, with image capture as its single defined bit.
 */
using System;

namespace ToolControlSystem.Enums
{
    [Flags]
    public enum VerificationOptions
    {
        ImageCapture = 1
    }
}
