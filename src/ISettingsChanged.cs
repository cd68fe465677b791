/*
 * Lets an implementing type carry a replaceable parameterless SettingsChanged callback.
 */
using System;

namespace SmartKeyboardWedge
{
    public interface ISettingsChanged
    {
        Action SettingsChanged { get; set; }
    }
}
