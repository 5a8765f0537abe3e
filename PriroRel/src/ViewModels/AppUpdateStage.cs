/*
 * Names the stages of the app update flow, including Current and Error.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PriroRel.ViewModels;

public enum AppUpdateStage
{
    Idle,
    Checking,
    Available,
    Downloading,
    Ready,
    Installing,
    Current,
    Error,
}
