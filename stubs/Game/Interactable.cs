// Stand-in for the game's interface of what the player can interact with (pick, open, take from).
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}
