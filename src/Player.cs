/*
 * Drives a first-person body through a small state machine: _Input and _PhysicsProcess forward
 * every event and tick to the current PlayerState, which decides whether mouse look, walking,
 * sprinting, crouching and jumping happen. MovingState does full movement with velocity smoothing
 * and camera tweens, LookOnlyState allows only looking, and UIState freezes horizontal motion and
 * shows the cursor. Other code switches states through EnableMovement, DisableMovementKeepCamera
 * and DisableMovementShowCursor, and the body starts in UIState.
 */
using Godot;

public partial class Player : CharacterBody3D
{
	// Constants
	private const float MoveSpeed = 3.5f;
	private const float SprintSpeed = 7.0f;
	private const float CrouchSpeed = 1.5f;
	private const float JumpForce = 7.0f;
	private const float Gravity = 25f;
	/// <summary>
	/// Radians per pixel of mouse motion: a 100-pixel move turns the view by 0.3 rad.
	/// </summary>
	private const float MouseSensitivity = 0.003f;
	private const float DefaultFOV = 75.0f;
	private const float SprintFOV = 85.0f;

	// Node references
	private Node3D _cameraYaw;
	private Node3D _cameraPitch;
	private Camera3D _camera;

	// State variables
	private bool _isSprinting = false;
	private bool _isCrouching = false;
	private float _currentSpeed = MoveSpeed;
	private bool _isJumping = false;
	/// <summary>
	/// Last tick's Space state, so a jump fires only on the press edge and holding Space does not
	/// jump again on landing.
	/// </summary>
	private bool _wasSpacePressed = false;

	// State machine fields
	private PlayerState _currentState;

	public override void _Ready()
	{
		// Get node references
		_cameraYaw = GetNode<Node3D>("CameraYaw");
		_cameraPitch = GetNode<Node3D>("CameraYaw/CameraPitch");
		// The camera is a sibling of this body, found through the parent; the states tween its
		// FOV.
		_camera = GetNode<XRCamera3D>("../XRCamera3D");

		// Initialize camera position
		_cameraPitch.Position = new Vector3(0, 1.0f, 0);

		// Initialize state machine - start in UI state (waiting)
		_currentState = new UIState(this);
		_currentState.Enter();
	}

	// State machine types
	public abstract class PlayerState
	{
		protected Player player;
		
		public PlayerState(Player player)
		{
			this.player = player;
		}
		
		/// <summary>
		/// Every state applies its own mouse mode on entry before its own setup.
		/// </summary>
		public virtual void Enter()
		{
			SetMouseMode();
		}
		
		public virtual void Exit() { }
		public abstract void HandleInput(InputEvent inputEvent);
		public abstract void PhysicsUpdate(double delta);
		public abstract bool CanMove();
		protected abstract void SetMouseMode();
	}

	public class MovingState : PlayerState
	{
		public MovingState(Player player) : base(player) { }
		
		public override void Enter()
		{
			base.Enter();
		}
		
		public override void HandleInput(InputEvent inputEvent)
		{
			if (inputEvent is InputEventMouseMotion mouseMotion)
			{
				player._cameraYaw.RotateY(-mouseMotion.Relative.X * MouseSensitivity);
				player._cameraPitch.RotateX(-mouseMotion.Relative.Y * MouseSensitivity);
				// Pitch is clamped to ±π/2 so the view cannot flip past straight up or down; yaw
				// is unlimited.
				player._cameraPitch.Rotation = new Vector3(
					Mathf.Clamp(player._cameraPitch.Rotation.X, -Mathf.Pi/2, Mathf.Pi/2),
					player._cameraPitch.Rotation.Y,
					player._cameraPitch.Rotation.Z
				);
			}
		}
		
		public override void PhysicsUpdate(double delta)
		{
			Vector3 velocity = player.Velocity;

			// Handle sprint
			// Crouch wins while Ctrl is held, and sprint starts only once the crouch has ended.
			if (Input.IsKeyPressed(Key.Shift) && !Input.IsKeyPressed(Key.Ctrl) && !player._isCrouching)	
			{
				if (!player._isSprinting)
				{
					player._isSprinting = true;
					player._isCrouching = false;
					player._currentSpeed = SprintSpeed;
					
					// Smooth FOV transition to sprint
					var tween = player.CreateTween();
					tween.TweenProperty(player._camera, "fov", SprintFOV, 0.3f);
				}
			}
			else if (player._isSprinting)
			{
				player._isSprinting = false;
				player._currentSpeed = MoveSpeed;
				
				// Smooth FOV transition back to normal
				var tween = player.CreateTween();
				tween.TweenProperty(player._camera, "fov", DefaultFOV, 0.3f);
			}

			// Handle crouch
			if (Input.IsKeyPressed(Key.Ctrl))
			{
				if (!player._isCrouching)
				{
					player._isCrouching = true;
					player._isSprinting = false;
					player._currentSpeed = CrouchSpeed;
					
					// Animate camera lowering for crouch
					var tween = player.CreateTween();
					// Crouching lowers the pitch node from 1.0 to 0.4 over 0.2 s; releasing Ctrl
					// below raises it back.
					tween.TweenProperty(player._cameraPitch, "position:y", 0.4f, 0.2f);
				}
			}
			else if (player._isCrouching)
			{
				player._isCrouching = false;
				player._currentSpeed = MoveSpeed;
				
				// Animate camera rising back up
				var tween = player.CreateTween();
				tween.TweenProperty(player._cameraPitch, "position:y", 1.0f, 0.2f);
			}
			
			// Handle jump
			bool currentSpacePressed = Input.IsKeyPressed(Key.Space);
			// Jump needs a fresh press while on the floor; the body then rises at 7 and gravity of
			// 25 removes that in about 0.28 s.
			if (currentSpacePressed && !player._wasSpacePressed && player.IsOnFloor())
			{
				velocity.Y = JumpForce;
				player._isJumping = true;
			}
			player._wasSpacePressed = currentSpacePressed;

			// Gravity
			if (!player.IsOnFloor())
			{
				velocity.Y -= Gravity * (float)delta;
			}
			else
			{
				// _isJumping stays set through the air; on the first floor tick with no upward
				// velocity the camera dips 0.05 and returns, 0.1 s each, from its height at that
				// moment, so a crouched landing bobs around 0.4.
				if (player._isJumping && velocity.Y <= 0)
				{
					player._isJumping = false;
					float originalCameraY = player._cameraPitch.Position.Y;
					
					var tween = player.CreateTween();
					tween.SetParallel(false);
					tween.TweenProperty(player._cameraPitch, "position:y", originalCameraY - 0.05f, 0.1f);
					tween.TweenProperty(player._cameraPitch, "position:y", originalCameraY, 0.1f);
				}
			}

			// Handle input
			Vector3 inputDirection = Vector3.Zero;
			// Arrow actions and WASD add together; opposite keys cancel to zero on that axis.
			if (Input.IsActionPressed("ui_right") || Input.IsKeyPressed(Key.D)) inputDirection.X += 1;
			if (Input.IsActionPressed("ui_left") || Input.IsKeyPressed(Key.A)) inputDirection.X -= 1;
			if (Input.IsActionPressed("ui_down") || Input.IsKeyPressed(Key.S))inputDirection.Z += 1;
			if (Input.IsActionPressed("ui_up") || Input.IsKeyPressed(Key.W))inputDirection.Z -= 1;

			// Compute movement direction
			Vector3 moveDirection = Vector3.Zero;
			if (inputDirection != Vector3.Zero)
			{
				// Normalizing keeps diagonals from being faster: W plus D gives (1, 0, -1), which
				// becomes about (0.707, 0, -0.707).
				inputDirection = inputDirection.Normalized();
				Transform3D cameraTransform = player._cameraYaw.GlobalTransform;

				// Direction comes from the yaw node only; zeroing Y and renormalizing keeps
				// movement flat on the ground.
				Vector3 forward = -cameraTransform.Basis.Z;
				forward.Y = 0; // Ignore tilt
				forward = forward.Normalized();

				Vector3 right = cameraTransform.Basis.X;
				right.Y = 0;
				right = right.Normalized();

				// Input Z is negative for W, so it is negated to scale forward positively.
				moveDirection = (forward * -inputDirection.Z + right * inputDirection.X).Normalized();
			}

			// Lerp-based movement
			float targetLerpSpeed;
			float targetSpeed = player._currentSpeed;
			if (player.IsOnFloor())
				targetLerpSpeed = 15f;
			else
			{
				targetLerpSpeed = 3f;   
				// In the air the target speed is capped at MoveSpeed, so a sprint jump does not
				// keep sprint speed; _currentSpeed stays, so a held sprint resumes on landing.
				targetSpeed = Mathf.Clamp(targetSpeed, 0, MoveSpeed); // Prevent high-speed slide
			}

			Vector3 targetVelocity = moveDirection * targetSpeed;
			// At 60 ticks a second, delta is about 0.0167, giving weight 0.25 on the floor and
			// 0.05 in the air, the share of the remaining gap closed each tick; the 0.9 cap
			// applies on the floor once delta exceeds 0.06.
			float lerpWeight = (float)(targetLerpSpeed * delta);
			lerpWeight = Mathf.Clamp(lerpWeight, 0f, 0.9f); // Input smoothing cap

			velocity.X = Mathf.Lerp(velocity.X, targetVelocity.X, lerpWeight);
			velocity.Z = Mathf.Lerp(velocity.Z, targetVelocity.Z, lerpWeight);

			// Deadzone to prevent drifting
			if (player.IsOnFloor() && moveDirection == Vector3.Zero)
			{
				const float deadZone = 0.1f;
				if (Mathf.Abs(velocity.X) < deadZone && Mathf.Abs(velocity.Z) < deadZone)
				{
					velocity.X = 0;
					velocity.Z = 0;
				}
			}

			// Apply final velocity
			player.Velocity = velocity;
			// MoveAndSlide moves by Velocity and refreshes the floor contact that IsOnFloor reads
			// next tick.
			player.MoveAndSlide();
		}
		
		public override bool CanMove() => true;
		protected override void SetMouseMode() => Input.MouseMode = Input.MouseModeEnum.Captured;
	}

	public class UIState : PlayerState
	{
		public UIState(Player player) : base(player) { }
		
		/// <summary>
		/// Only the sprint flag and speed are reset here; crouch state and camera height stay as
		/// they were.
		/// </summary>
		public override void Enter()
		{
			base.Enter();
			
			// Stop horizontal movement immediately
			Vector3 velocity = player.Velocity;
			velocity.X = 0;
			velocity.Z = 0;
			player.Velocity = velocity;
			
			// Reset camera FOV smoothly
			if (player._camera != null && Mathf.Abs(player._camera.Fov - DefaultFOV) > 0.01f)
			{
				var tween = player.CreateTween();
				tween.TweenProperty(player._camera, "fov", DefaultFOV, 0.3f);
			}
			
			// Reset movement states
			player._isSprinting = false;
			player._currentSpeed = MoveSpeed;
		}
		
		public override void HandleInput(InputEvent inputEvent)
		{
			// No input handling in UI state - completely disabled
		}
		
		public override void PhysicsUpdate(double delta)
		{
			// Stop horizontal movement completely
			Vector3 velocity = player.Velocity;
			velocity.X = 0;
			velocity.Z = 0;
			
			// Only apply gravity for vertical movement
			if (!player.IsOnFloor())
			{
				velocity.Y -= Gravity * (float)delta;
			}
			else if (velocity.Y < 0)
			{
				// Clearing downward speed on the floor stops it from building up while the body
				// rests.
				velocity.Y = 0;
			}
			
			player.Velocity = velocity;
			player.MoveAndSlide();
		}
		
		public override bool CanMove() => false;
		protected override void SetMouseMode() => Input.MouseMode = Input.MouseModeEnum.Visible;
	}

	/// <summary>
	/// Same mouse look as MovingState with the cursor captured, but the body only falls under
	/// gravity.
	/// </summary>
	public class LookOnlyState : PlayerState
	{
		public LookOnlyState(Player player) : base(player) { }
		
		public override void Enter()
		{
			base.Enter();
			
			// Stop horizontal movement but keep current position
			Vector3 velocity = player.Velocity;
			velocity.X = 0;
			velocity.Z = 0;
			player.Velocity = velocity;
			
			// Reset FOV to normal
			if (player._camera != null && Mathf.Abs(player._camera.Fov - DefaultFOV) > 0.01f)
			{
				var tween = player.CreateTween();
				tween.TweenProperty(player._camera, "fov", DefaultFOV, 0.3f);
			}
			
			player._isSprinting = false;
			player._currentSpeed = MoveSpeed;
		}
		
		public override void HandleInput(InputEvent inputEvent)
		{
			if (inputEvent is InputEventMouseMotion mouseMotion)
			{
				player._cameraYaw.RotateY(-mouseMotion.Relative.X * MouseSensitivity);
				player._cameraPitch.RotateX(-mouseMotion.Relative.Y * MouseSensitivity);
				player._cameraPitch.Rotation = new Vector3(
					Mathf.Clamp(player._cameraPitch.Rotation.X, -Mathf.Pi/2, Mathf.Pi/2),
					player._cameraPitch.Rotation.Y,
					player._cameraPitch.Rotation.Z
				);
			}
		}
		
		public override void PhysicsUpdate(double delta)
		{
			// Stop horizontal movement but allow gravity
			Vector3 velocity = player.Velocity;
			velocity.X = 0;
			velocity.Z = 0;
			
			if (!player.IsOnFloor())
			{
				velocity.Y -= Gravity * (float)delta;
			}
			else if (velocity.Y < 0)
			{
				velocity.Y = 0;
			}
			
			player.Velocity = velocity;
			player.MoveAndSlide();
		}
		
		public override bool CanMove() => false;
		protected override void SetMouseMode() => Input.MouseMode = Input.MouseModeEnum.Captured;
	}

	public void TransitionToState(PlayerState newState)
	{
		// The null check covers a transition requested before _Ready has assigned a state.
		_currentState?.Exit();
		_currentState = newState;
		_currentState.Enter();
	}
	
	public void EnableMovement()
	{
		// Each call builds a new state, so calling it while already moving runs Enter again.
		TransitionToState(new MovingState(this));
	}
	
	public void DisableMovementKeepCamera()
	{
		TransitionToState(new LookOnlyState(this));
	}
	
	public void DisableMovementShowCursor()
	{
		TransitionToState(new UIState(this));
	}
	
	public bool CanMove()
	{
		// Reads the current state, so it throws if called before _Ready.
		return _currentState.CanMove();
	}

    public override void _Input(InputEvent @event)
    {
        // Every input event goes to the current state; UIState ignores them all.
        _currentState.HandleInput(@event);
    }

    public override void _PhysicsProcess(double delta)
    {
		_currentState.PhysicsUpdate(delta);
	}
}
