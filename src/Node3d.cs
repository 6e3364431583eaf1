/*
 * Plays the opening sequence: the intro label fades in, then the Leave button; pressing Leave
 * fades both out, fades a full-screen rect to opaque, moves the camera onto the player's pitch
 * node, fades the rect back and enables player movement. Each stage starts from the Finished event
 * of the tween before it, and each goes through GetTween, so currentTween holds the one animation
 * in progress.
 */
using Godot;

public partial class Node3d : Node3D
{
    private Label wakeupLabel;
    private Button leaveButton;
    private XRCamera3D camera;
    private Player player;
    private Tween currentTween;

    public override void _Ready()
    {
        // Cache node references
        camera = GetNode<XRCamera3D>("XRCamera3D");
        player = GetNode<Player>("CharacterBody");
        wakeupLabel = GetNode<Label>("Control/Wakeup");

        // Fade-in intro text
        wakeupLabel.Text = "Ви прокидаєтеся у смітнику";
        currentTween = CreateTween();
        GetTween().TweenProperty(wakeupLabel, "modulate:a", 1, 1.5f).Finished += () =>
        {
            // Assigned only once the label fade ends; the press handler fades this field out.
            leaveButton = GetNode<Button>("Control/Leave");
            GetTween().TweenProperty(leaveButton, "modulate:a", 1, 0.5f);
        };
    }

    private void OnLeaveButtonPressed()
    {
        // Fade out text and button
        var tween = GetTween();
        // Tweeners in one tween run in sequence by default, so the label fades over 0.5 s and then
        // the button over another 0.5 s.
        tween.TweenProperty(wakeupLabel, "modulate:a", 0, 0.5f);
        tween.TweenProperty(leaveButton, "modulate:a", 0, 0.5f);
        tween.Finished += () =>
        {
            var fadeRect = GetNode<ColorRect>("Control/ColorRect");
            var fadeOutTween = GetTween();
            fadeOutTween.TweenProperty(fadeRect, "color:a", 1f, 0.5f);
            fadeOutTween.Finished += () =>
            {
                // Reparent and reset camera
                camera.Reparent(player.GetNode<Node3D>("CameraYaw/CameraPitch"));
                // Zeroing the local transform after reparenting puts the camera at the pitch
                // node's origin, so it follows the player's mouse look.
                camera.Position = Vector3.Zero;
                camera.Rotation = Vector3.Zero;
                var fadeInTween = GetTween();
                fadeInTween.TweenProperty(fadeRect, "color:a", 0f, 0.5f);
                GetNode<Button>("Control/Leave").QueueFree();
                fadeInTween.Finished += () =>
                {
                    player.EnableMovement();
                };
            };
        };
    }
    private Tween GetTween()
    {
        // Killing the previous tween keeps an unfinished animation from competing with the new
        // one.
        currentTween.Kill();
        currentTween = CreateTween();
        return currentTween;
    }
}
