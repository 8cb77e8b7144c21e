/*
 * Enumerations for animation or tween play direction, when to disable or enable around playback,
 * and which input events act as triggers.
 */
namespace AnimationOrTween
{
    public enum Direction
    {
        /// <summary>
        /// Reverse is -1 and Forward is 1, as in DisableCondition, so the sign of a value picks the
        /// direction.
        /// </summary>
        Reverse = -1,
        Toggle = 0,
        Forward = 1,
    }

    public enum DisableCondition
    {
        DisableAfterReverse = -1,
        DoNotDisable = 0,
        DisableAfterForward = 1,
    }

    public enum EnableCondition
    {
        DoNothing = 0,
        EnableThenPlay = 1,
    }

    public enum Trigger
    {
        OnClick,
        OnHover,
        OnPress,
        OnHoverTrue,
        OnHoverFalse,
        OnPressTrue,
        OnPressFalse,
        OnActivate,
        OnActivateTrue,
        OnActivateFalse,
        OnDoubleClick,
        OnSelect,
        OnSelectTrue,
        OnSelectFalse,
    }
}
