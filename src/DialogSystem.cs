/*
 * Runs an in-game conversation with the dog as a chain of IDialogStrategy objects. Each one writes
 * to the DialogSystem panel and starts the next from the callback it registers. DialogSystem has a
 * continue-button mode, whose single handler is replaced on every call, and a choice mode that
 * rebuilds one button per option and reports the pressed index through a Callable. The greeting
 * leads to an affiliation question whose three answers branch into the sausage chain, a dinner
 * cutscene or the kick scene. Strategies reach scene nodes by paths relative to the dialog, so
 * they depend on its sibling nodes Table, Ace, Control, Dog, Walls and CharacterBody.
 */
using Godot;
using System;
using GameModels;

/// <summary>
/// Every strategy in one sausage chain passes the same Covbasa instance on, so changes to Percent
/// carry over from step to step.
/// </summary>
public abstract class CovbasaDialogStrategy : IDialogStrategy
{
    protected Covbasa covbasa;
    public abstract void Execute(DialogSystem dialogSystem);
    public CovbasaDialogStrategy(Covbasa covbasa)
    {
        this.covbasa = covbasa;
    }

    /// <summary>
    /// Below 30 leads to death, above 85 is clamped to 85 and leads to throw-all, and anything
    /// else, 30 and 85 included, leads to another choice. For example, 90 becomes 85 and the
    /// throw-all message shows. On its continue this runs again, and 85 is not above 85, so the
    /// choice follows.
    /// </summary>
    protected IDialogStrategy GetNextStrategy()
    {
        if (covbasa.Percent < 30)
        {
            return new CovbasaDeathStrategy(covbasa);
        }
        else if (covbasa.Percent > 85)
        {
            covbasa.Percent = 85;
            return new CovbasaThrowAllStrategy(covbasa);
        }
        else
        {
            return new CovbasaChoiceStrategy(covbasa);
        }
    }
}
/// <summary>
/// Entry point of the dog conversation: one line, then the affiliation question once the player
/// continues.
/// </summary>
public class DogGreetingStrategy : IDialogStrategy
{
    public void Execute(DialogSystem dialogSystem)
    {
        dialogSystem.Show("А-ну, не рипайся", () =>
        {
            new DogAffiliationQuestion().Execute(dialogSystem);
        });
    }
}

public class DogAffiliationQuestion : IDialogStrategy
{
    public void Execute(DialogSystem dialogSystem)
    {
        string[] options = { "Під слоном Гільзою", "Під псом Патроном", "Під ведмедем Міною" };
        // The choice index follows the options order: 0 starts the sausage chain, 1 the dinner
        // invite and 2 the kick scene.
        dialogSystem.Show("Ти під ким ходиш?", options, Callable.From<int>
        ((choice) =>
        {
            switch (choice)
            {
                case 0:
                    new DogThrowSausageStrategy().Execute(dialogSystem);
                    break;
                case 1:
                    new DogInviteToDinnerStrategy().Execute(dialogSystem);
                    break;
                case 2:
                    new DogKickStrategy().Execute(dialogSystem);
                    break;
            }
        }));
    }
}

public class DogThrowSausageStrategy : IDialogStrategy
{
    public void Execute(DialogSystem dialogSystem)
    {
        // A new Covbasa starts the chain, so Percent begins at whatever value a fresh Covbasa
        // holds.
        Covbasa covbasa = new Covbasa();
        dialogSystem.Show("Ти попав, лошпєд. *Собака кидає у вас ковбасу*", () =>
        {
            // The sausage model on the side table is removed when the player continues, before the
            // choice appears.
            Node3D node = dialogSystem.GetNode<Node3D>("../Table/Side table/Kielbasa");
            if (node != null)
                node.QueueFree();
            new CovbasaChoiceStrategy(covbasa).Execute(dialogSystem);
        });
    }
}

public class DogInviteToDinnerStrategy : IDialogStrategy
{
    public void Execute(DialogSystem dialogSystem)
    {
        dialogSystem.Show("Потужно. Запрошую на обід.", () =>
        {
            Sprite2D phoenix = dialogSystem.GetNode<Sprite2D>("../Ace/Phoenix");
            Sprite2D dog = dialogSystem.GetNode<Sprite2D>("../Ace/Dog2");
            Sprite2D obidz = dialogSystem.GetNode<Sprite2D>("../Ace/Obidz");
            Sprite2D sbk = dialogSystem.GetNode<Sprite2D>("../Ace/Sbk");
            ColorRect colorRect = dialogSystem.GetNode<ColorRect>("../Control/ColorRect");
            // The overlay is set to opaque white and its alpha then tweened to zero over half a
            // second, giving a flash.
            colorRect.Color = new Color(1, 1, 1, 1);
            Tween colorRectTween = dialogSystem.CreateTween();
            colorRectTween.TweenProperty(colorRect, "color:a", 0f, 0.5)
            .SetEase(Tween.EaseType.InOut)
            .SetTrans(Tween.TransitionType.Back);
            // The four Ace sprites slide along x together over 1.2 seconds. Chain then makes the
            // vertical moves of Obidz and Sbk start only after that slide ends.
            Tween tween = dialogSystem.CreateTween();
            tween.Parallel().TweenProperty(phoenix, "position:x", 371.2f, 1.2f)
                .SetEase(Tween.EaseType.InOut)
                .SetTrans(Tween.TransitionType.Cubic);
            tween.Parallel().TweenProperty(dog, "position:x", 427.6f, 1.2f)
                .SetEase(Tween.EaseType.InOut)
                .SetTrans(Tween.TransitionType.Cubic);
            tween.Parallel().TweenProperty(obidz, "position:x", 148f, 1.2f)
                .SetEase(Tween.EaseType.InOut)
                .SetTrans(Tween.TransitionType.Cubic);
            tween.Parallel().TweenProperty(sbk, "position:x", 400f, 1.2f)
                .SetEase(Tween.EaseType.InOut)
                .SetTrans(Tween.TransitionType.Cubic);
            tween.Chain();
            tween.TweenProperty(obidz, "position:y", -300f, 0.4f)
                .SetEase(Tween.EaseType.InOut)
                .SetTrans(Tween.TransitionType.Elastic);
            tween.Parallel().TweenProperty(sbk, "position:y", -100f, 0.4f)
                .SetEase(Tween.EaseType.InOut)
                .SetTrans(Tween.TransitionType.Elastic);
            // Only after the whole cutscene tween finishes does the Ace overlay fade, the table
            // rise by one unit and the final menu appear. The menu is shown with blocked set to
            // true, so its first option is disabled and tinted red.
            tween.Finished += () =>
            {
                Tween aceTween = dialogSystem.CreateTween();
                aceTween.TweenProperty(dialogSystem.GetNode<Control>("../Ace"), "modulate:a", 0f, 1.5)
                    .SetEase(Tween.EaseType.InOut)
                    .SetTrans(Tween.TransitionType.Back);
                Node3D table = dialogSystem.GetNode<Node3D>("../Table");
                Tween tableTween = dialogSystem.CreateTween();
                tableTween.TweenProperty(table, "position:y", table.Position.Y + 1, 1);
        dialogSystem.Show("Оберіть дію", new string[] { "З'їсти собаку (200ГРН)", "З'їсти ковбасу", "Очікувати, що зробить собака" }, Callable.From<int>((choice) =>
        {
            switch (choice)
            {
                // Index 1 removes the sausage and ends the dialog. Index 2 does nothing and leaves
                // the menu open. Index 0 cannot be pressed.
                case 1:
                    dialogSystem.ShowTemporaryText("Розблоковано квест на пошук хлібу", 2.0f, 0.5f);
                    dialogSystem.GetNode<Node3D>("../Table/Side table/Kielbasa").QueueFree();
                    dialogSystem.End();
                    break;
                case 2:
                    break;
            }
        }), blocked: true);};});
    }
}
public class DogKickStrategy : IDialogStrategy
{
    public void Execute(DialogSystem dialogSystem)
    {
        // The dog turns 90 degrees and slides 1.2 units along x while its Death animation plays,
        // all before the question is answered.
        Node3D dog = dialogSystem.GetNode<Node3D>("../Dog");
        Tween deathTween = dialogSystem.CreateTween();
        deathTween.Parallel().TweenProperty(dog, "rotation:y", dog.Rotation.Y-Mathf.DegToRad(90), 0.3f);
        deathTween.Parallel().TweenProperty(dog, "position:x", dog.Position.X+1.2f, 0.5f);
        dog.GetNode<AnimationPlayer>("AnimationPlayer").Play("Death");
        dialogSystem.Show("Копнути собаку?", new string[] { "Так", "Ні" }, Callable.From<int>((choice) =>
        {
            switch (choice)
            {
                // Yes ends the dialog, knocks the outer wall over, flings the player to a fixed
                // spot and the dog upward in two stages with an explosion sound, then stands the
                // wall back up.
                case 0:
                    dialogSystem.End();
                    Node3D walls = dialogSystem.GetNode<Node3D>("../Walls/out");
                    Tween tween = dialogSystem.CreateTween();
                    tween.Parallel().TweenProperty(walls, "position:x", walls.Position.X + 2, 0.3f);
                    tween.Parallel().TweenProperty(walls, "rotation:x", walls.Rotation.X-Mathf.DegToRad(135), 0.5f);
                    tween.Parallel().TweenProperty(walls, "position:y", 0, 1);
                    Node3D characterBody = dialogSystem.GetNode<Node3D>("../CharacterBody");
                    Tween flightTween = dialogSystem.CreateTween();
                    flightTween.TweenProperty(characterBody, "position", new Vector3(9f, 1f, -0.5f), 0.5f);
                    // All target positions are computed from the dog's position at the moment of
                    // the press, so the second leg ends 4 and 10 units from there, not from where
                    // the first leg stopped.
                    flightTween.Parallel().TweenProperty(dog, "position", new Vector3(dog.Position.X+2, dog.Position.Y+3, dog.Position.Z), 0.4f);
                    flightTween.Parallel().TweenProperty(dog, "rotation:y", Mathf.DegToRad(90), 1);
                    flightTween.Chain();
                    flightTween.TweenProperty(dog, "position", new Vector3(dog.Position.X+4, dog.Position.Y+10, dog.Position.Z), 0.8f);
                    // The player is added under the dialog so it is inside the scene tree, and it
                    // frees itself once the sound ends.
                    AudioStreamPlayer audioPlayer = new AudioStreamPlayer();
                    dialogSystem.AddChild(audioPlayer);
                    audioPlayer.Stream = GD.Load<AudioStream>("res://explosion.mp3");
                    audioPlayer.Play();
                    audioPlayer.Finished += () => audioPlayer.QueueFree();
                    flightTween.Chain();
                    // After the climb, the wall returns to its saved x and upright rotation. Its y
                    // goes to 3, while the earlier tween had moved it to 0.
                    flightTween.TweenProperty(walls, "position:x", walls.Position.X, 0.15f);
                    flightTween.Parallel().TweenProperty(walls, "rotation:x", Mathf.DegToRad(0), 0.25f);
                    flightTween.Parallel().TweenProperty(walls, "position:y", 3, 1);
                    // ShowTemporaryText returns its tween, so the dog is freed only after the
                    // notice has faded in, held and faded out, about 3 seconds with these
                    // arguments.
                    dialogSystem.ShowTemporaryText("Про вашу присутність відомо та напади почнуться швидше", 2.0f, 0.5f).Finished += () => dog.QueueFree();
                    break;
                case 1:
                    dialogSystem.End();
                    // The dog goes once its turn and slide are over, at once when they already are.
                    if (deathTween.IsRunning())
                        deathTween.Finished += () => dog.QueueFree();
                    else
                        dog.QueueFree();
                    break;
            }
        }));
    }
}
public partial class DialogSystem : Control
{
	private PanelContainer panel;
	private Label textLabel;
	private Button continueButton;
	private VBoxContainer choicesContainer;
	/// <summary>
	/// The single handler currently attached to the continue button, kept so the next Show can
	/// detach it before attaching another.
	/// </summary>
	private Action currentContinueHandler;
	private Label wakeupLabel;
	private Player player;
	/// <summary>
	/// The panel is looked up as the first child and the other nodes by fixed paths, so the scene
	/// layout must match them. The player is stored only when the CharacterBody node runs the
	/// Player script.
	/// </summary>
	public override void _Ready()
	{
		panel = GetChild<PanelContainer>(0);
		textLabel = panel.GetNode<Label>("Label");
		continueButton = GetNode<Button>("Button");
		choicesContainer = panel.GetNode<VBoxContainer>("ChoicesContainer");
		wakeupLabel = GetNode<Label>("../Control/Wakeup");
		var playerNode = GetNode<CharacterBody3D>("../CharacterBody");
		if (playerNode is Player playerScript)
		{
			this.player = playerScript;
		}
		else
		{
			GD.Print("Помилка: CharacterBody не є класом Player! Переконайтесь, що скрипт Player прикріплено до вузла CharacterBody.");
		}
	}
	/// <summary>
	/// Hides the whole dialog and gives movement back. Strategies call it when their branch is
	/// over.
	/// </summary>
	public void End(){
		Visible = false;
		player.EnableMovement();
	}
	// Overload for optional "Continue" button
	public void Show(string question)
	{
		Show(question, () => End());
	}

	// Overload for "Continue" button with callback
	public void Show(string question, Action onContinue)
	{
		// Each Show makes the dialog visible and shows the mouse cursor so the buttons can be
		// clicked. ShrinkCenter centers the text vertically here, where no choice buttons are
		// shown.
		Visible = true;
		Input.MouseMode = Input.MouseModeEnum.Visible;
		textLabel.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		textLabel.Text = question;

		// Removing the previous handler first keeps at most one handler on the button, so a press
		// never also runs an older step.
		if (currentContinueHandler != null)
			continueButton.Pressed -= currentContinueHandler;

		// The handler detaches itself on its press, so a press while its scene plays can't replay it.
		currentContinueHandler = () =>
		{
			continueButton.Pressed -= currentContinueHandler;
			currentContinueHandler = null;
			onContinue();
		};
		continueButton.Pressed += currentContinueHandler;

		choicesContainer.Visible = false;
		continueButton.Visible = true;
	}

	// Overload for options
	public void Show(string question, string[] options, Callable onChoice)
	{
		Visible = true;
		Input.MouseMode = Input.MouseModeEnum.Visible;
		textLabel.SizeFlagsVertical = SizeFlags.ShrinkBegin;
		textLabel.Text = question;

		// Old choice buttons are only queued for freeing, which happens at the end of the frame
		// rather than immediately.
		foreach (Node child in choicesContainer.GetChildren())
			child.QueueFree();

		for (int i = 0; i < options.Length; i++)
		{
			var button = new Button { Text = options[i], MouseDefaultCursorShape = CursorShape.PointingHand };
			// index copies i so each lambda captures its own value. With i itself, every button
			// would report options.Length, the value i holds after the loop.
			int index = i;
			button.Pressed += () => onChoice.Call(index);
			choicesContainer.AddChild(button);
		}

		choicesContainer.Visible = true;
		// The continue handler stays attached, but its button is hidden, so it cannot fire while
		// the choices show.
		continueButton.Visible = false;
	}
	// Overload for options and a callback
	public void Show(string question, string[] options, Callable onChoice, bool blocked)
	{
		Visible = true;
		Input.MouseMode = Input.MouseModeEnum.Visible;
		textLabel.SizeFlagsVertical = SizeFlags.ShrinkBegin;
		textLabel.Text = question;

		foreach (Node child in choicesContainer.GetChildren())
			child.QueueFree();

		for (int i = 0; i < options.Length; i++)
		{
			var button = new Button { Text = options[i], MouseDefaultCursorShape = CursorShape.PointingHand };
			int index = i;
			// With blocked set to true, only the first option is disabled and tinted red. Its
			// Pressed handler is still attached, but a disabled button does not emit Pressed.
			if (blocked)
			{
				if (i == 0)
				{
					button.Disabled = true;
					button.Modulate = new Color(1, 0, 0, 1); 
				}
			}
			button.Pressed += () => onChoice.Call(index);
			choicesContainer.AddChild(button);
		}

		choicesContainer.Visible = true;
		continueButton.Visible = false;
	}

	// Метод для виведення тимчасового тексту
	public Tween ShowTemporaryText(string text, float displayDuration = 2.0f, float fadeDuration = 0.5f)
	{
		wakeupLabel.Text = text;

		Tween tween = CreateTween();
		tween.TweenProperty(wakeupLabel, "modulate:a", 1.0, fadeDuration); // Повільна поява
		tween.TweenInterval(displayDuration); // Чекає, поки текст відображається
		tween.TweenProperty(wakeupLabel, "modulate:a", 0.0, fadeDuration); // Повільне зникнення
		return tween;
	}
}
