/*
 * Start presets for the chain node, covering test, dev, live and testnet variants.
 */
namespace JalveDor
{
    public enum JalveDorStartPreset
	{
		NS_TEST,
		NS_PUBLIC_TEST,
		GAMECHAIN_DEV,
        GAMECHAIN_LIVE,
		TESTNET_DEV,
        TESTNET,
		TESTNET2_DEV,
        TESTNET2
	}

}
