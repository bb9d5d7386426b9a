/*
 * Declares two small enumerations: Scope with four values, SlotKind with three.
 */
namespace MT2StartPicker
{
    internal enum Scope { Main, Sub, Champion, Both }

    internal enum SlotKind { Card, Artifact, Upgrade }
}
