namespace PrivoRa
{
}
