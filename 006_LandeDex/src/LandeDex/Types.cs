namespace LandeDex
{
}
