namespace WeldaVex
{
}
