// PC_Main and MealAtComputer import this namespace; nothing of theirs lives in it.
namespace Project.Utilities
{
}
