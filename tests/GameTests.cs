using System;
using System.IO;
using System.Linq;
using Godot;
using Xunit;

// Input is static, as in Godot, so the games must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Plays the game through the start's own scene and commands.</summary>
public class GameTests
{
    private readonly Start game = new();
    private readonly Node level;

    public GameTests() => level = game.Tree.Root.GetChild<Node>(0);

    private Player Body => level.GetNode<Player>("CharacterBody");
    private Node3D Yaw => level.GetNode<Node3D>("CharacterBody/CameraYaw");
    private Node3D Pitch => level.GetNode<Node3D>("CharacterBody/CameraYaw/CameraPitch");
    private string Do(params string[] commands) => commands.Aggregate("", (_, command) => game.Run(command));
    private string Leave() => Do("wait 2", "click Вийти", "wait 2.1");

    private void ToQuestion()
    {
        Leave();
        Do("hold W 2", "click Далі");
    }

    private string Printed(params string[] commands)
    {
        TextWriter console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            Do(commands);
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    [Fact]
    public void WakingUpFadesInTheTextThenTheLeaveButton()
    {
        string screen = Do("wait 1.5");
        Assert.Contains("Control/Wakeup: \"Ви прокидаєтеся у смітнику\" opacity 1\n", screen);
        Assert.Contains("Control/Leave: button [Вийти] opacity 0\n", screen);
        Assert.Contains("Control/Leave: button [Вийти] opacity 1\n", Do("wait 0.5"));
        Assert.StartsWith("mouse Visible", Do("hold W 1"));
        Assert.Equal(new Vector3(0, 0, 3), Body.Position);
    }

    [Fact]
    public void LeavingGoesBlackMovesTheCameraToThePlayerAndGivesWalkingBack()
    {
        Do("wait 2", "click Вийти");
        Assert.Contains("Control/ColorRect: color (0, 0, 0, 1)", Do("wait 1.48"));
        string screen = Do("wait 0.6");
        Assert.Contains("CharacterBody/CameraYaw/CameraPitch/XRCamera3D: at (0, 0, 0) fov 75", screen);
        Assert.Contains("Control/ColorRect: color (0, 0, 0, 0)", screen);
        Assert.DoesNotContain("Вийти", screen);
        Assert.StartsWith("mouse Captured", screen);
    }

    [Fact]
    public void WalkingSprintingAndCrouchingSetTheSpeedTheFovAndTheCameraHeight()
    {
        Leave();
        Do("hold S 1");
        Assert.Equal(3.5f, Body.Velocity.Z, 0.01f);
        Assert.Contains("fov 85", Do("hold S+Shift 1"));
        Assert.Equal(7f, Body.Velocity.Z, 0.01f);
        Assert.Contains("fov 75", Do("wait 0.5"));
        Do("hold S+Ctrl 1");
        Assert.Equal(1.5f, Body.Velocity.Z, 0.01f);
        Assert.Equal(0.4f, Pitch.Position.Y, 0.001f);
        Do("wait 0.5");
        Assert.Equal(1f, Pitch.Position.Y, 0.001f);
    }

    [Fact]
    public void JumpingWorksFromTheFloorOnlyAndOnceAPress()
    {
        Leave();
        Do("hold Space 0.1");
        Assert.True(Body.Position.Y > 0.3f);
        Do("wait 0.05", "hold Space 0.1", "wait 0.4");
        Assert.Equal(0f, Body.Position.Y);
        Do("hold Space 1");
        Assert.Equal(0f, Body.Position.Y);
    }

    [Fact]
    public void TheMouseTurnsTheViewAndWalkingFollowsTheYaw()
    {
        Leave();
        Do("look 523.6 100");
        Assert.Equal(-Mathf.Pi / 2, Yaw.Rotation.Y, 0.001f);
        Assert.Equal(-0.3f, Pitch.Rotation.X, 0.001f);
        Do("hold W 1");
        Assert.Equal(3.5f, Body.Velocity.X, 0.01f);
        Assert.Equal(0f, Body.Velocity.Z, 0.01f);
    }

    [Fact]
    public void PitchIsHeldWithinNinetyDegrees()
    {
        Leave();
        Do("look 0 -1000");
        Assert.Equal(Mathf.Pi / 2, Pitch.Rotation.X);
        Do("look 0 2000");
        Assert.Equal(-Mathf.Pi / 2, Pitch.Rotation.X);
    }

    [Fact]
    public void TheMouseTurnsNothingWhileTheCursorIsShown()
    {
        Do("wait 1", "look 300 300");
        Assert.Equal(Vector3.Zero, Yaw.Rotation);
        Assert.Equal(Vector3.Zero, Pitch.Rotation);
    }

    [Fact]
    public void WhileTheDogApproachesTheMouseTurnsButTheKeysDoNotWalk()
    {
        Leave();
        Assert.Contains("Dog/AnimationPlayer: plays Jump_ToIdle", Do("hold W 0.8"));
        Vector3 standing = Body.Position;
        Assert.StartsWith("mouse Captured", Do("look 100 0", "hold S 0.1"));
        Assert.Equal(-0.3f, Yaw.Rotation.Y, 0.001f);
        Assert.Equal(standing, Body.Position);
    }

    [Fact]
    public void WalkingIntoTheAreaBringsTheDogAndItsQuestion()
    {
        Leave();
        string screen = Do("hold W 2");
        Assert.Contains("Dog: at (2, 0, -0.5) rotation (0, -90, 0)", screen);
        Assert.Contains("Dog/AnimationPlayer: plays Idle", screen);
        Assert.Contains("DialogSystem/PanelContainer/Label: \"А-ну, не рипайся\"", screen);
        Assert.StartsWith("mouse Visible", screen);
        screen = Do("click Далі");
        Assert.Contains("\"Ти під ким ходиш?\"", screen);
        foreach (string answer in new[] { "Під слоном Гільзою", "Під псом Патроном", "Під ведмедем Міною" })
            Assert.Contains($"button [{answer}] opacity 1\n", screen);
    }

    [Fact]
    public void WalkingIntoTheAreaAgainStartsNothing()
    {
        ToQuestion();
        Do("click Під слоном Гільзою", "click Далі", "click З'їсти ковбасу", "click Далі");
        string screen = Do("hold S 1", "hold W 1.5", "wait 1");
        Assert.Contains("Dog/AnimationPlayer: plays Idle", screen);
        Assert.DoesNotContain("DialogSystem", screen);
        Assert.StartsWith("mouse Captured", screen);
    }

    [Fact]
    public void TheRedButtonPrintsItsMessage()
    {
        Assert.Equal("Кнопка натиснута!", Printed("click Кнопка").Split('\n')[0]);
    }
}
