namespace SupportConsole.Core
{
    /// <summary>RustDeskFetch.무엇을할까 가 고른, RustDesk 본체로 할 일.</summary>
    public enum 할일
    {
        /// <summary>그대로 둔다 — 쪽지가 없거나(주소 없음·읽기 실패), 긴 이름이 아니거나, 같은 파일.</summary>
        그대로,
        /// <summary>받는다 — 본체를 못 찾았음.</summary>
        받기,
        /// <summary>다음에 바꾼다 — 본체가 돌고 있다.</summary>
        다음에,
        /// <summary>지금 바꾼다.</summary>
        바꾸기,
    }
}
