/*
 * Static 3D body whose button-pressed handler prints a fixed console message.
 */
using Godot;

public partial class RedButton : StaticBody3D
{
    private void _on_button_pressed()
    {
        GD.Print("Кнопка натиснута!");
    }
}
