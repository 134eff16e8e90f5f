/*
 * Three enums of configuration choices for the eye mode, the eye look and the scratching hand.
 */
namespace BWScratch;

public enum EyeMode
{
    Random,
    Fixed
}

public enum EyeLook
{
    Keep,
    Circle,
    Line,
    Wobbly,
    Sleeping,
    Squint,
    Ring,
    Dead,
    SmallCircle,
    Square,
    ThickRing,
    Spiral,
}

public enum ScratchHand
{
    Right,
    Left
}
