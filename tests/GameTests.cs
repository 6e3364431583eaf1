/*
 * Plays the game end to end through Start's Run commands and checks the returned screen text or
 * node fields directly. xUnit builds a new GameTests, and so a new scene at frame zero, for each
 * test. Do keeps only the last command's screen; Leave and ToQuestion bring the game to free
 * walking and to the dog's question, and Printed catches console output instead. Input keeps held
 * keys and events in static fields, hence one test at a time.
 */
using System;
using System.IO;
using System.Linq;
using GameModels;
using Godot;
using Xunit;

// Input is static, as in Godot, so the games must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Plays the game through the start's own scene and commands.</summary>
public class GameTests
{
    private const string Catch = "Ви зловили ковбасу! Що робити далі?";
    private const string ThrowAll = "Ви кинули всю ковбасу у собаку";
    private const string Death = "Ковбаса прилітає вам у голову. Ви помираєте. Гра завершена.";
    private readonly Start game = new();
    private readonly Node level;

    /// <summary>
    /// The level is the Node3d that Start builds, Root's only child.
    /// </summary>
    public GameTests() => level = game.Tree.Root.GetChild<Node>(0);

    private Player Body => level.GetNode<Player>("CharacterBody");
    private Node3D Yaw => level.GetNode<Node3D>("CharacterBody/CameraYaw");
    private Node3D Pitch => level.GetNode<Node3D>("CharacterBody/CameraYaw/CameraPitch");
    private string Do(params string[] commands) => commands.Aggregate("", (_, command) => game.Run(command));
    /// <summary>
    /// The Leave button is clicked once it has faded in by second 2, and 2.1 s more cover the fade
    /// to black and back that the next test times.
    /// </summary>
    private string Leave() => Do("wait 2", "click Вийти", "wait 2.1");

    private void ToQuestion()
    {
        Leave();
        // Two seconds of walking reach the trigger area, and one Далі click moves from the dog's
        // first line to its question.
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
        // At 1.5 s the text is fully shown and the button still transparent, opaque half a second
        // later; walking is refused before leaving, so the body stays at (0, 0, 3).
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
        // 89 frames after the click the screen is black; 0.6 s later it is clear, with the camera
        // at CameraPitch's origin and the mouse captured.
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
        // S walks along +Z; expected speeds are 3.5 walking, 7 sprinting with fov 85 and 1.5
        // crouching with the pitch node lowered from 1 to 0.4.
        Do("hold S 1");
        Assert.Equal(3.5f, Body.Velocity.Z, 0.01f);
        Assert.Contains("fov 85", Do("hold S+Shift 1"));
        Assert.Equal(7f, Body.Velocity.Z, 0.01f);
        Do("hold S+Shift+Space 0.1", "hold S+Shift 1");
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
        // A second press 0.15 s after the first comes in the air and must not jump, so 0.65 s
        // after takeoff the body is on the floor; holding Space a full second also ends there.
        Do("wait 0.05", "hold Space 0.1", "wait 0.4");
        Assert.Equal(0f, Body.Position.Y);
        Do("hold Space 1");
        Assert.Equal(0f, Body.Position.Y);
    }

    [Fact]
    public void TheMouseTurnsTheViewAndWalkingFollowsTheYaw()
    {
        Leave();
        // 523.6 pixels sideways give a yaw of -π/2 and 100 down a pitch of -0.3, both 0.003 rad a
        // pixel (523.6 × 0.003 ≈ 1.571); walking forward then runs along +X.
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
        // -1000 would turn the pitch by 3 rad and 2000 back by 6, past either limit; the exact
        // compare needs the clamp to land on ±π/2 itself.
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
        // 0.8 s of walking reach the area; while the dog comes, a 100-pixel look still turns the
        // yaw by -0.3, but S moves nothing.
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
        // After 2 s the dog stands at z = -0.5 turned -90° about Y, and the cursor is shown for
        // the dialog.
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
        // Backing out at 3.5 a second leaves the area's 2-deep box and walking back re-enters it,
        // raising BodyEntered again; no dialog may open.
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

    [Fact]
    public void EatingTheCaughtSausageUnlocksTheBreadQuest()
    {
        ToQuestion();
        Assert.Contains("\"Ти попав, лошпєд. *Собака кидає у вас ковбасу*\"", Do("click Під слоном Гільзою"));
        string screen = Do("click Далі");
        Assert.Contains(Catch, screen);
        Assert.DoesNotContain("Kielbasa", screen);
        screen = Do("click З'їсти ковбасу", "wait 0.5");
        Assert.Contains("\"Ви з'їли ковбасу.\"", screen);
        Assert.Contains("Control/Wakeup: \"Розблоковано квест на пошук хлібу\" opacity 1\n", screen);
        screen = Do("click Далі");
        Assert.DoesNotContain("DialogSystem", screen);
        Assert.StartsWith("mouse Captured", screen);
        Assert.Contains("Control/Wakeup: \"Розблоковано квест на пошук хлібу\" opacity 0\n", Do("wait 2.5"));
    }

    [Theory]
    [InlineData(39, Death)]
    [InlineData(60, Catch)]
    [InlineData(120, ThrowAll)]
    public void AThrowLeadsOnByWhatIsLeftOfTheSausage(int percent, string next)
    {
        // The throw takes 10 to 19 points, so 39 ends between 20 and 29, 60 between 41 and 50, 120
        // between 101 and 110, leading to death, a catch and throwing everything.
        var covbasa = new Covbasa { Percent = percent };
        Label text = level.GetNode<Label>("DialogSystem/PanelContainer/Label");
        // The strategy runs straight on the DialogSystem node, without walking to the dog, and
        // sets the label before any frame.
        new CovbasaThrowStrategy(covbasa).Execute(level.GetNode<DialogSystem>("DialogSystem"));
        Assert.InRange(percent - covbasa.Percent, 10, 19);
        Assert.Equal($"Ваша ковбаса тепер має {covbasa.Percent}%.", text.Text);
        Assert.Contains("\"Собака кидає у вас ковбасу.\"", Do("click Далі"));
        Assert.Contains(next, Do("click Далі"));
        if (next == Death)
            Assert.Contains("the scene is empty", Do("click Далі"));
        if (next == ThrowAll)
        {
            Assert.Equal(85, covbasa.Percent);
            Assert.Contains(Catch, Do("click Далі"));
        }
    }

    [Fact]
    public void TheDinnerInvitationSlidesTheCardsThenOffersTheSausage()
    {
        ToQuestion();
        Sprite2D obidz = level.GetNode<Sprite2D>("Ace/Obidz"), sbk = level.GetNode<Sprite2D>("Ace/Sbk");
        Do("click Під псом Патроном");
        Assert.Contains("Control/ColorRect: color (1, 1, 1, 0.97)", Do("click Далі"));
        Do("wait 0.6", "click Далі");
        // Obidz has not moved after 0.6 s and a click, but one second later sits at (148, -300),
        // with Sbk at (400, -100).
        Assert.Equal(300, obidz.Position.Y);
        Do("wait 1");
        Assert.Equal(new Vector2(148, -300), obidz.Position);
        Assert.Equal(new Vector2(400, -100), sbk.Position);
        string menu = Do("wait 1.6");
        Assert.Contains("Ace/Phoenix: at (371.2, 300) opacity 0\n", menu);
        Assert.Contains("Ace/Dog2: at (427.6, 300) opacity 0\n", menu);
        Assert.Contains("Table: at (-2, 1, -3)", menu);
        Assert.Contains("\"Оберіть дію\"", menu);
        Assert.Contains("button [З'їсти собаку (200ГРН)] opacity 1 disabled", menu);
        Assert.Equal(menu, Do("click З'їсти собаку (200ГРН)", "click Очікувати, що зробить собака"));
        string screen = Do("click З'їсти ковбасу");
        Assert.StartsWith("mouse Captured", screen);
        Assert.DoesNotContain("DialogSystem", screen);
        Assert.DoesNotContain("Kielbasa", screen);
        Assert.Contains("\"Розблоковано квест на пошук хлібу\"", screen);
    }

    [Fact]
    public void KickingTheDogThrowsThePlayerAndTheDogThenRemovesIt()
    {
        ToQuestion();
        Node3D dog = level.GetNode<Node3D>("Dog"), walls = level.GetNode<Node3D>("Walls/out");
        Assert.Contains("Dog/AnimationPlayer: plays Death", Do("click Під ведмедем Міною", "wait 1"));
        Assert.Equal(new Vector3(3.2f, 0, -0.5f), dog.Position);
        // wait 0.48 runs 29 frames; the sound line comes from the stub player's Play, so Printed
        // sees it.
        Assert.Contains("sound: res://explosion.mp3", Printed("click Так", "wait 0.48"));
        Assert.Equal(9f, Body.Position.X, 0.001f);
        Assert.Equal(-0.5f, Body.Position.Z, 0.001f);
        Assert.StartsWith("mouse Captured", Do("wait 1"));
        Assert.Equal(new Vector3(2, 0, 0), walls.Position);
        Assert.True(dog.Position.Y > 3);
        string screen = Do("wait 1.7");
        Assert.DoesNotContain(dog, level.GetChildren());
        Assert.Equal(new Vector3(0, 3, 0), walls.Position);
        Assert.Contains("\"Про вашу присутність відомо та напади почнуться швидше\" opacity 0\n", screen);
    }

    [Theory]
    [InlineData("wait 0.1")]
    [InlineData("wait 1")]
    public void NotKickingRemovesTheDogOnceItsTurnAndSlideAreOver(string beforeAnswer)
    {
        ToQuestion();
        Node3D dog = level.GetNode<Node3D>("Dog");
        Assert.StartsWith("mouse Captured", Do("click Під ведмедем Міною", beforeAnswer, "click Ні"));
        // With 0.1 s before answering the dog is still in the level right after Ні, with one
        // second already gone; half a second on it is gone either way, keeping its last position.
        Assert.Equal(beforeAnswer == "wait 0.1", level.GetChildren().Contains(dog));
        Do("wait 0.5");
        Assert.DoesNotContain(dog, level.GetChildren());
        Assert.Equal(new Vector3(3.2f, 0, -0.5f), dog.Position);
    }
}
