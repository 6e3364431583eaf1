/*
 * Sausage-catching dialog: each strategy shows text through DialogSystem and starts the next one
 * from its continue or choice callback, so the scene moves on one press at a time. The shared
 * Covbasa's Percent drops with each throw, and GetNextStrategy uses it to pick death, throw-all or
 * another choice.
 */
using Godot;
using System;
using GameModels;
public class CovbasaDeathStrategy : CovbasaDialogStrategy
{
    public CovbasaDeathStrategy(Covbasa covbasa) : base(covbasa) { }

    public override void Execute(DialogSystem dialogSystem)
    {
        // The level, the dialog's parent, is freed with this dialog node once the player has read the
        // message and pressed continue, so nothing may run on dialogSystem after that.
        dialogSystem.Show("Ковбаса прилітає вам у голову. Ви помираєте. Гра завершена.", () =>
            dialogSystem.GetParent().QueueFree());
    }
}

public class CovbasaThrowAllStrategy : CovbasaDialogStrategy
{
    public CovbasaThrowAllStrategy(Covbasa covbasa) : base(covbasa) { }

    public override void Execute(DialogSystem dialogSystem)
    {
        dialogSystem.Show("Ви кинули всю ковбасу у собаку", () =>
        {
            GetNextStrategy().Execute(dialogSystem);
        });
    }
}


public class CovbasaChoiceStrategy : CovbasaDialogStrategy
{
    public CovbasaChoiceStrategy(Covbasa covbasa) : base(covbasa) { }

    public override void Execute(DialogSystem dialogSystem)
    {
        // Choice indexes follow the option array order: 0 eats and 1 throws. Any other index does
        // nothing.
        dialogSystem.Show("Ви зловили ковбасу! Що робити далі?", new string[] { "З'їсти ковбасу", "Кинути в собаку" }, Callable.From<int>((choice) =>
        {
            switch (choice)
            {
                case 0:
                    new CovbasaEatStrategy(covbasa).Execute(dialogSystem);
                    break;
                case 1:
                    new CovbasaThrowStrategy(covbasa).Execute(dialogSystem);
                    break;
            }
        }));
    }
}
// Strategy: Eat the sausage
public class CovbasaEatStrategy : CovbasaDialogStrategy
{
    public CovbasaEatStrategy(Covbasa covbasa) : base(covbasa) { }

    public override void Execute(DialogSystem dialogSystem)
    {
        // The one-argument Show ends the dialog on continue, which gives movement back to the
        // player. The unlock notice fades in at the same time.
        dialogSystem.Show("Ви з'їли ковбасу.");
        dialogSystem.ShowTemporaryText("Розблоковано квест на пошук хлібу", 2.0f, 0.5f);
    }
}

// Strategy: Throw the sausage
public class CovbasaThrowStrategy : CovbasaDialogStrategy
{
    private Random random = new Random();

    public CovbasaThrowStrategy(Covbasa covbasa) : base(covbasa) { }

    public override void Execute(DialogSystem dialogSystem)
    {
        // Random.Next excludes its upper bound, so each throw takes 10 to 19 points. From 40, a
        // roll of 15 leaves 25, which is under 30, so GetNextStrategy leads to death.
        covbasa.Percent -= random.Next(10, 20);
        // The new percent is shown before the dog throws back. The next strategy is picked only
        // after both messages are dismissed.
        dialogSystem.Show($"Ваша ковбаса тепер має {covbasa.Percent}%.", () =>
        {
            dialogSystem.Show("Собака кидає у вас ковбасу.", () =>
            {
                GetNextStrategy().Execute(dialogSystem);
            });
        });
    }
}
