namespace com.belrenex.diskspectra
{
}
