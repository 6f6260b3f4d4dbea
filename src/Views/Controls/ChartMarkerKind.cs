namespace AITradeController.Views.Controls;

public enum ChartMarkerKind { AiBuy, AiSell, AiHold, TradeOpen, TradePartial, TradeClose }
