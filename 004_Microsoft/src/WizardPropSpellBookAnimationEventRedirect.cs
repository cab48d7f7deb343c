/*
 * Animation events fire on the model object that holds this component, so each handler looks up
 * the WizardPropSpellBook in its parents and forwards the call if it finds one.
 */
using JetBrains.Annotations;
using UnityEngine;

[DisallowMultipleComponent]
public class WizardPropSpellBookAnimationEventRedirect : MonoBehaviour
{
    [UsedImplicitly]
    internal void AnimationEvent_OnBookClosed()
    {
        WizardPropSpellBook spellBook = GetComponentInParent<WizardPropSpellBook>();
        if (spellBook)
        {
            spellBook.AnimationEvent_OnBookClosed();
        }
    }

    [UsedImplicitly]
    internal void AnimationEvent_FXMagic()
    {
        WizardPropSpellBook spellBook = GetComponentInParent<WizardPropSpellBook>();
        if (spellBook)
        {
            spellBook.AnimationEvent_FXMagic();
        }
    }
}
