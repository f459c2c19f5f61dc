// Stand-in for the game's interfaces of what the player can interact with (pick, open, take from) and what shows a text when looked at.
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public interface Hoverable
{
    string GetHoverText();
}
