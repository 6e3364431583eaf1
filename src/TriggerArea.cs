/*
 * Plays a one-time scene when a body enters: it locks player movement, slides and turns the
 * sibling Dog, then sets it idle and starts the dog greeting dialog.
 */
using Godot;

public partial class TriggerArea : Area3D
{
	bool ignore = false;

	private DialogSystem dialogSystem;
	private Node3D dog;

	private void OnBodyEntered(Node3D body)
	{   
		if (ignore)
			return;
		// Set before any work so later entries, even mid-animation, are ignored.
		ignore = true;
		Player player = GetNode<Player>("../CharacterBody");
		player.DisableMovementKeepCamera();
		dialogSystem = GetNode<DialogSystem>("../DialogSystem");
		dog = GetNode<Node3D>("../Dog");
		dog.GetNode<AnimationPlayer>("AnimationPlayer").Play("Jump_ToIdle");
		Tween tween = CreateTween();
		tween.Parallel().TweenProperty(dog, "position", new Vector3(dog.Position.X, dog.Position.Y, -0.5f), 0.7);
		tween.Parallel().TweenProperty(dog, "rotation:y", dog.Rotation.Y - Mathf.DegToRad(90), 1);
		// Fires after the longer, one-second rotation ends, not the 0.7-second move.
		tween.Finished += () => 
		{
			dog.GetNode<AnimationPlayer>("AnimationPlayer").Play("Idle");
			player.DisableMovementShowCursor();
			new DogGreetingStrategy().Execute(dialogSystem);
		};
	}
}
