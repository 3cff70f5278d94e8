namespace Canvas
{
// 로그인 토큰 보안 저장처; KeychainTokenStore 가 맥에서 구현한다.
public interface TokenStoreBase
{
    bool TryGetPassword(string key, out string value);
    bool StorePassword(string key, string value);
    void DeletePassword(string key);
    bool IsLastOperationFailed();
}
}
