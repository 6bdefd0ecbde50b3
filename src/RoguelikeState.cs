namespace RoguelikeMode.Roguelike
{
}
