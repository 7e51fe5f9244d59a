/*
 * Read-only ball velocity components plus tee-frame, screen-frame and screen-collision
 * coordinates; Clone returns another IBallData.
 */
namespace TortaNex.Tracking.Shot
{
    public interface IBallData
    {
        double VelocityX { get; }

        double VelocityY { get; }

        double VelocityZ { get; }

        double TeeFrameX { get; }

        double TeeFrameY { get; }

        double ScreenFrameX { get; }

        double ScreenFrameY { get; }
        
        double ScreenCollisionX { get; }

        double ScreenCollisionY { get; }

        IBallData Clone();
    }
}
