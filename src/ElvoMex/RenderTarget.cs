/// <summary>
/// Pairs a pack number with a page number inside that pack, both set by the constructor.
/// </summary>
class RenderTarget
{
    public int target_pack_no = -1;
    public int target_page_on_pack = -1;

    public RenderTarget (int pack_no, int page_no) {
        this.target_pack_no = pack_no;
        this.target_page_on_pack = page_no;
    }
}
